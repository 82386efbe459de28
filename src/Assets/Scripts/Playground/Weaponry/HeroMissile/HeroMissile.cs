/*
 * Flies a guided missile that starts along its own forward axis and, over smoothmaxtime seconds,
 * bends its heading toward a fixed target point while speeding up from velocity to velocityend.
 * The path point mainpos carries the true flight, and a damped random wobble is added sideways to
 * it only for the rendered position. setTarget or setTargetPos must run before updates, since they
 * seed mainpos, targetpos and the heading. When mainpos reaches the ground the missile plays its
 * impact effect, damages the building if one was set, and destroys itself. It also destroys itself
 * when the battle ends.
 */
using UnityEngine;

public class HeroMissile : CWGameObject, ISheetLoadable {
    private Building target;

    private Vector3 targetpos = new Vector3(0.0f, 0.0f, 0.0f);
    private Vector3 mainpos = new Vector3(0.0f, 0.0f, 0.0f);
    private Vector2 auxpos = new Vector2(0.0f, 0.0f);
    private Vector2 auxspeed = new Vector2(0.0f, 0.0f);
    private Vector2 auxaccel = new Vector2(0.0f, 0.0f);
    private Vector3 velocitydir = new Vector3(0.0f, 0.0f, 0.0f);

    [LoadFromSheet("MissileDamage")]
    public float missileDamage = 5000.0f;
    public float velocity = 100.0f;
    public float velocityend = 300.0f;
    public float smoothmaxtime = 2.0f;
    public float smoothexponent = 2.0f;
    public float auxspeedrandom;
    public float auxaccelrandom;
    public float posdamp = 0.9f;
    public float speeddamp = 0.9f;
    float smoothtime;
    
	/// <summary>
	/// The target position is captured once, so the missile flies to where the building stood at
	/// this call.
	/// </summary>
	public void setTarget(Building t) {
        target = t;
        targetpos = t.transform.position;
        mainpos = transform.position;
        velocitydir = transform.forward;
    }

    public void setTargetPos(Vector3 tp) {
        target = null;
        targetpos = tp;
        mainpos = transform.position;
        velocitydir = transform.forward;
    }

    public override void Start() {
        base.Start();

        smoothtime = 0.0f;
        BasicSingleton<BattleController>.instance.m_onBattleFinished += kill;
    }

    /// <summary>
    /// Unsubscribes first so the battle controller keeps no handler for a destroyed object.
    /// </summary>
    void kill() {
        BasicSingleton<BattleController>.instance.m_onBattleFinished -= kill;
        Destroy(gameObject);
    }

    public override void CWUpdate() {
        float dt = GameController.deltaTime;

        smoothtime += dt;
        if (smoothtime > smoothmaxtime) {
            smoothtime = smoothmaxtime;
        }

        // Eases from 0 to 1 as flight time grows; e.g. smoothtime 1, smoothmaxtime 2, exponent 2
        // gives 0.25.
        float smoothtimefactor = Mathf.Pow(smoothtime / smoothmaxtime, smoothexponent);

        Vector3 targetdirection = targetpos - mainpos;
        targetdirection.Normalize();
        // Heading restarts from the current rotation each frame, so turning builds up through the
        // transform; a factor of 0 keeps it straight and 1 points directly at the target.
        velocitydir = transform.forward;
        velocitydir = velocitydir + (targetdirection - velocitydir) * smoothtimefactor;
        velocitydir.Normalize();

        // Speed follows the same easing: with factor 0.25, 100 + 0.25 × 200 = 150 units per
        // second.
        mainpos = mainpos + dt * (velocity + smoothtimefactor * (velocityend - velocity)) * velocitydir;

        // Rebuilds an up vector perpendicular to the new heading so LookAt keeps the roll steady.
        Vector3 orthogonal = Vector3.Cross(transform.up, velocitydir);
        Vector3 correctupdirection = Vector3.Cross(velocitydir, orthogonal).normalized;
        transform.LookAt(mainpos + velocitydir, correctupdirection);
  
        // Acceleration is redrawn every frame while speed builds up random kicks; both damp
        // factors below 1 pull the wobble back toward the path.
        auxaccel.x = CWRandom.Range(-auxaccelrandom, auxaccelrandom) * dt;
        auxaccel.y = CWRandom.Range(-auxaccelrandom, auxaccelrandom) * dt;
        auxspeed.x += CWRandom.Range(-auxspeedrandom, auxspeedrandom) * dt;
        auxspeed.y += CWRandom.Range(-auxspeedrandom, auxspeedrandom) * dt;
        auxspeed += dt * auxaccel;
        auxspeed *= speeddamp;
        auxpos += dt * auxspeed;
        auxpos *= posdamp;
        transform.position = (mainpos + auxpos.x * transform.up + auxpos.y * transform.right);

        // Tests mainpos rather than the wobbled position, so the sideways jitter never triggers
        // impact.
        if (mainpos.y <= 0.0f) {
            ImpactProjectileState ips = GetComponent<ImpactProjectileState>();

            if (ips != null) {
                ips.play(null, transform, false);
            }

            if (target != null) {
                target.onHit(missileDamage);
            }

            // Reparents the trail so it stays visible after the missile is destroyed.
            transform.FindChild("trail").parent = transform.parent;
            kill();
        }
    }

    public override void CWLateUpdate() {
    }

}
