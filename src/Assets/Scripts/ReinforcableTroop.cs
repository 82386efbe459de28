/// <summary>
/// Holds a troop type's name, its unit count and its iridium cost.
/// </summary>
public class ReinforcableTroop
{
    public string m_typeName;
    public int m_unitCount;
    public int m_iridiumCost;
}
