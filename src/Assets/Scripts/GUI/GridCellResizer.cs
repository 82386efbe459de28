/*
 * Runs in the editor and in play mode, and on each OnGUI pass sets the cell size of the
 * GridLayoutGroup on this object. The cells are sized to fill the RectTransform's width across the
 * fixed column count, clamped to the configured range and rounded, and then reshaped to keep the
 * aspect ratio of cellSizeMax. An optional target is then moved to the rect's top right corner.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class GridCellResizer : MonoBehaviour
{

	public Vector2 cellSizeMin;
	public Vector2 cellSizeMax;

	public bool widthIsMaster = true;

	public RectTransform objectToSnap;

	private void OnGUI()
	{
		GridLayoutGroup grid = GetComponent<GridLayoutGroup>();
		RectTransform rect = GetComponent<RectTransform>();

		// Leaving both components of cellSizeMax at zero turns the resizer off.
		if(!grid || !rect || (cellSizeMax.x == 0 && cellSizeMax.y == 0))
		{
			return;
		}

		// Column count is 1 unless the grid uses a non-zero fixed column count.
		int columnNum = 1;
		if(grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount && grid.constraintCount != 0)
		{
			columnNum = grid.constraintCount;
		}

		float minSize = widthIsMaster ? cellSizeMin.x : cellSizeMin.y;
		float maxSize = widthIsMaster ? cellSizeMax.x : cellSizeMax.y;
		float spacing = widthIsMaster ? grid.spacing.x : grid.spacing.y;

		// The available extent always comes from the rect's width. For example, width 500, spacing
		// 10 and 3 columns give (500+10)/3-10 = 160, which is then clamped to [min, max-spacing]
		// and rounded into both components.
		Vector2 size = Vector2.one * Mathf.RoundToInt(Mathf.Clamp((rect.rect.width + spacing) / columnNum - spacing, minSize, maxSize - spacing));
		// Keeps the aspect of cellSizeMax: with max 200x100 and x = 160, y becomes 80. If
		// widthIsMaster is set and max.y is 0, the cell stays square.
		if(widthIsMaster && cellSizeMax.y != 0)
		{
			size.y = Mathf.RoundToInt(size.x * cellSizeMax.y / cellSizeMax.x);
		}
		else if(cellSizeMax.y != 0)
		{
			size.x = Mathf.RoundToInt(size.y * cellSizeMax.x / cellSizeMax.y);
		}

		grid.cellSize = size;

		if(!objectToSnap)
		{
			return;
		}

		//snap the objectToSnap to the top right corner of the rect transform
		Vector3 pos = rect.anchoredPosition;
		// Starts from the rect's anchored position and then adds offsetMax.
		objectToSnap.anchoredPosition = pos;
		objectToSnap.anchoredPosition += rect.offsetMax;
	}
	
}
