/// <summary>
/// Scene component whose Awake also stores child galaxymapRoot as root node.
/// </summary>
public class GalaxyMapRoot : CWScene<GalaxyMapRoot> {
    public override void Awake() {
        base.Awake();
        m_rootNode = transform.FindChild("galaxymapRoot");
    }
}
