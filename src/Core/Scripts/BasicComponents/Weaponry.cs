/*
 * Provides the shared life cycle of weapons and abilities. CWOnFirstFrame runs factoryInit and
 * subscribes to battle close. initialize shows the aim marker, plays the init and aim sounds and
 * schedules activate after m_deployDelay. activate shows the effect and sets m_isActive, and kill
 * unsubscribes and destroys the effect and the object. targetPos is a ground point whose x and y
 * map to world x and z, and WeaponryFX only holds a duration.
 */
using UnityEngine;

public class WeaponryFX : MonoBehaviour {
    public float m_duration;
}

public abstract class Weaponry : CWGameObject, ISheetLoadable {
    public float m_deployDelay = 0.0f;
    public float m_repeatDelay = 0.0f;
    public bool m_retreatEnabled = false;
    public bool m_isHeroWeaponry = false;

    [HideInInspector]
    public bool m_isActive = false;
    [HideInInspector]
    public bool m_friendlyFire  = true;


    protected GameObject m_vfx;

    Vector2 m_targetPos;
    bool m_startLeftSide = false;

    public Vector2 targetPos {
        get { return m_targetPos; }
        set { m_targetPos = value; }
    }

    public bool startLeftSide {
        get { return m_startLeftSide; }
        set { m_startLeftSide = value; }
    }

    public abstract string getFxDir();

    /// <summary>
    /// An empty folder name turns off the aim and effect objects built from it.
    /// </summary>
    bool hasGeneralFx() {
        return !string.IsNullOrEmpty(getFxDir());
    }

    void onBattleEnd() {
        kill();
    }

    public override void Awake() {
        base.Awake();
    }

    /// <summary>
    /// Reuses an operator already on the target, so repeated casts call activate on one component
    /// instead of adding another.
    /// </summary>
    protected void activateOperator<T>(Killable k, float duration) where T : KillableOperator {
        T op = k.gameObject.GetComponent<T>();

        if (op == null) {
            op = k.gameObject.AddComponent<T>();
        }

        op.activate(duration);
    }

    public override void CWOnFirstFrame() {
        base.CWOnFirstFrame();
        factoryInit(m_level);
        // Subscribing here means a weapon still alive when the battle closes is killed; kill
        // removes the handler again.
        BasicSingleton<BattleController>.instance.m_onBattleClose += onBattleEnd;
    }

    public virtual void initialize() {

        Transform target = null;

        if (hasGeneralFx()) {
            GameObject go = Singleton<CWFactory>.instance.create(getFxDir() + "_aim");

            if (go != null) {
                go.transform.position = new Vector3(targetPos.x, 0.0f, targetPos.y);
                target = go.transform;
            }
        }

        CWUtil.playSoundGroup(typeName + "/init", 0.0f, target);
        CWUtil.playSoundGroup(typeName + "/aim", 0.0f, target);

        CWInvoke(activate, m_deployDelay);
    }

    public virtual void activate() {
        Transform target = null;

        if (hasGeneralFx()) {
            m_vfx = Singleton<CWFactory>.instance.create(getFxDir() + "_fx");

            if (m_vfx != null) {
                m_vfx.transform.position = new Vector3(targetPos.x, 0.0f, targetPos.y);
                target = m_vfx.transform;
            }
        }

        m_isActive = true;

        CWUtil.playSoundGroup(typeName + "/act", 0.0f, target);
    }

    public virtual void kill() {
        BasicSingleton<BattleController>.instance.m_onBattleClose -= onBattleEnd;

        // m_vfx holds whatever activate, or a subclass, last created; when it is null there is no
        // effect to destroy.
        if (m_vfx != null) {
            Destroy(m_vfx);
        }

        Destroy(gameObject);
    }

    public virtual void OnDrawGizmos() {
    }
}
