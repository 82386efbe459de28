using UnityEngine;
using UnityEngine.UI;

/**
 * Simple {@link Image} that can execute a callback whenever its {@link Material} is (re)set.
 */
public class ImageMaskableSaturator : Image
{

	public delegate void ChangeMaterial(Material material);
	public ChangeMaterial onMaterialChanged;

	/* Refer to {@link Image#GetModifiedMaterial(Material)} */
	public override Material GetModifiedMaterial(Material baseMaterial)
	{
		Material material = base.GetModifiedMaterial(baseMaterial);

		if (onMaterialChanged != null)
		{
			onMaterialChanged(material);
		}

		return material;
	}
}
