/// <summary>
/// When activated, copies its sheet-loaded time and healing values onto the hero's
/// AlterianHeroSkill component, starts that skill at targetPos, then calls kill(). Its per-frame
/// update methods do nothing.
/// </summary>
public class AlterianHeroWeaponry : Weaponry, ISheetLoadable
{
    [LoadFromSheet("Max Time")]
    public float m_MaxTime = 5f;

    [LoadFromSheet("Healing HP")]
    public float m_HealingHP = 5000f;

    public AlterianHeroWeaponry()
        : base()
    {
    }


    public override void initialize()
    {
        base.initialize();
    }

    public override void activate()
    {
        base.activate();
        // Without a hero, no skill starts, but kill() still runs.
        if (BasicSingleton<BattleController>.instance.m_hero != null)
        {
            AlterianHeroSkill heroskill = BasicSingleton<BattleController>.instance.m_hero.GetComponent<AlterianHeroSkill>();
            // The values are set before activate so that this activation uses them.
            heroskill.m_MaxTime = m_MaxTime;
            heroskill.m_HealingHP = m_HealingHP;
            heroskill.activate(targetPos);
        }
        kill();
    }

    public override string getFxDir()
    {
        return "A_Hero_healing";
    }

    public override void CWUpdate()
    {
    }

    public override void CWLateUpdate()
    {
    }
}
