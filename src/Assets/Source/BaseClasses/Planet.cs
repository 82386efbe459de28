/// <summary>
/// Planet tied to an opponent: set stores it and blocks attacks, and both overrides read that
/// stored opponent.
/// </summary>
public class VisitPlanet : Planet
{
	protected GalaxyData.Opponent m_Opp;

	public VisitPlanet()
	{ }

	public void set(GalaxyData.Opponent opponent)
	{
		canBeAttacked = false;
		m_Opp = opponent;
	}

    public override GalaxyData.Opponent GetOpponent()
    {
        return m_Opp;
    }

    public override string getFriendlyName(bool playerPanelCompatible)
	{
		// Until set runs with a non-null opponent, the name is empty.
		return m_Opp != null ? m_Opp.cached_opponentName : string.Empty;
	}
}
