/*
 * Pushes contrast, brightness and saturation values into a material's shader properties every
 * frame, each gated by its own set flag. Awake finds the material to drive and copies shared
 * materials first, so changes stay local. While this component is enabled, a sibling
 * ImageMaskableSaturator can replace that material through its change event. With
 * _applyToChildren, FixedUpdate copies the enabled values to each MaterialSaturator under this
 * transform with the same _nestingId, and each one's own Update then applies them.
 */
using UnityEngine;
using UnityEngine.UI;

public class MaterialSaturator : MonoBehaviour
{
    /// <summary>
    /// Zero marks the IDs as unresolved; the first Awake fills all three and later instances reuse
    /// them.
    /// </summary>
    private static int _contrastId = 0;
    private static int _brightnessId;
    private static int _saturationId;

    public Material _targetMaterial;

    [Range(0, 2f)]
    public float _contrast = 1f;

    [Range(0, 2f)]
    public float _brightness = 1f;

    [Range(0, 2f)]
    public float _saturation = 1f;

    public bool setContrast = true;
    public bool setBrightness = true;
    public bool setSaturation = true;

    public bool _applyToChildren;
    public int _nestingId;

    void Awake()
    {
        if (_contrastId == 0)
        {
            _contrastId = Shader.PropertyToID("_Contrast");
            _brightnessId = Shader.PropertyToID("_Brightness");
            _saturationId = Shader.PropertyToID("_Saturation");
        }

        // Material sources are tried in order: the explicit field, the Graphic, the
        // CanvasRenderer, then the first child Renderer; the first non-null one wins.
        if (_targetMaterial == null)
        {
            var g = GetComponent<Graphic>();
            if (g != null)
            {
                // Instantiate names its copy with "(Clone)", so a material that was already copied
                // is reused instead of being copied again.
                if (!g.material.name.EndsWith("(Clone)"))
                {
                     g.material = Instantiate(g.material);
                }
                _targetMaterial = g.material;
            }
        }

        if (_targetMaterial == null)
        {
            var cr = GetComponent<CanvasRenderer>();
            if (cr != null)
            {
                _targetMaterial  = cr.GetMaterial();
            }
        }

        if (_targetMaterial == null)
        {
            var childRenderer = GetComponentInChildren<Renderer>();
            if (childRenderer != null && childRenderer.material != null)
            {
                // When the renderer still shares its material, it gets its own copy, so the values
                // written later do not reach the shared asset.
                if (childRenderer.sharedMaterial == childRenderer.material)
                {
                    childRenderer.material = Instantiate(childRenderer.sharedMaterial);
                }
                _targetMaterial = childRenderer.material;
            }
        }



    }
    /// <summary>
    /// Subscribing here and unsubscribing in OnDisable keeps the handler attached only while this
    /// component is enabled.
    /// </summary>
    void OnEnable()
    {
        var ims = GetComponent<ImageMaskableSaturator>();
        if (ims)
        {
            ims.onMaterialChanged += onMaterialChanged;
        }
    }
    void OnDisable()
    {
        var ims = GetComponent<ImageMaskableSaturator>();
        if (ims)
        {
            ims.onMaterialChanged -= onMaterialChanged;
        }
    }
    public void onMaterialChanged(Material material)
    {
        _targetMaterial = material;
    }
    void FixedUpdate()
    {
        if (_applyToChildren)
        {
            // GetComponentsInChildren includes this object itself, so it also receives its own
            // values; only matching _nestingId values are changed, which lets nested groups be
            // driven separately.
            foreach (var item in transform.GetComponentsInChildren<MaterialSaturator>())
            {
                if (item._nestingId != _nestingId)
                {
                    continue;
                }
                if (setBrightness)
                {
                    item._brightness = _brightness;
                }
                if (setContrast)
                {
                    item._contrast = _contrast;
                }
                if (setSaturation)
                {
                    item._saturation = _saturation;
                }
            }
        }
    }
    void Update()
    {
        if (_targetMaterial == null)
        {
            return;
        }

        // Values are written every frame, so field edits, including those from a parent's
        // FixedUpdate, take effect without any other call.
        if (setBrightness)
        {
            _targetMaterial.SetFloat(_brightnessId, _brightness);
        }
        if (setContrast)
        {
            _targetMaterial.SetFloat(_contrastId, _contrast);
        }
        if (setSaturation)
        {
            _targetMaterial.SetFloat(_saturationId, _saturation);
        }
    }
}
