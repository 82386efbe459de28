using System.Globalization;
using UnityEngine;

/**
 * This is a data class for the game data. It determines whether a cell from the spreadsheet
 * has a numeric value or just a string and what numeric base type would suit it best.
 **/

public class SheetElement {

    public string m_string;
    public float  m_float;
    public int    m_int;

    /// <summary>
    /// Parses with the invariant culture and thousands separators, so "1,000" gives 1000 and "1.5"
    /// gives 1.5 on any device locale.
    /// </summary>
    public SheetElement(string source)
    {
        //the construction should always provide a value - so if not then nothing is set, m_string etc are null then
        if (string.IsNullOrEmpty(source))
            return;

        // A numeric cell leaves m_string null. A text cell keeps the text with both numbers at 0.
        if (!float.TryParse(source, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out m_float))
        {
            m_string = source;
        }
        // Mathf.RoundToInt rounds halves to even, so 2.5 becomes 2.
        m_int = Mathf.RoundToInt(m_float);
    }
}
