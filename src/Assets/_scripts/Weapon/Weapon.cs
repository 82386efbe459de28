/*
 * Aims a weapon mounted on a Killable (a building or a unit) and fires projectiles from it. Each
 * CWUpdate first asks the mount whether a target is in range, which fills m_attackHitPos or
 * m_attackTransform. It then turns that point, or an idle aim point when there is no target, into
 * yaw and pitch goals, measures the angular error against the current rotation and sets the
 * line-of-sight flags from it. The projectile template is built lazily by the factory from the
 * mount's type name plus "_projectile" and kept inactive. launchProjectile clones that template
 * for each shot, optionally spreading the aim point by the dispersion angles.
 */
using DarkTonic.MasterAudio;
using System;
using UnityEngine;

public class Weapon : CWUpdatable, ISheetLoadable
{
	/// <summary>
	/// Inactive template built by initProjectile. It is never fired itself, only cloned by
	/// createProjectile, and OnDestroy destroys it.
	/// </summary>
	private Projectile m_projectile;

	[LoadFromSheet("Rotate Speed")]
	public float m_rotateSpeed = 10f;

	[LoadFromSheet("Ammo Per Clip")]
	public int m_ammoPerClip;

	[LoadFromSheet("Clip Reload Time")]
	public float m_clipReloadTime;

	[LoadFromSheet("Shot Per Sec")]
	public float m_shotPerSec = 1f;

	public float m_shotPerSecRage = 1f;

	[LoadFromSheet("Fire Range Min")]
	public float m_fireRangeMin;

	[LoadFromSheet("Fire Range Max")]
	public float m_fireRangeMax = 100f;

	[LoadFromSheet("Fire Range While Moving")]
	public float m_fireRangeWhileMoving;

	public float m_detectionRadius = 200f;

	/// <summary>
	/// Yaw error in degrees under which isTargetInLOSWithTolerance can still be true after the
	/// strict 1° check fails.
	/// </summary>
	public float m_angleTolerance = 1f;

	[LoadFromSheet("Can Shoot While Moving")]
	public bool m_canShootWhileMoving;

	public bool m_canRotate = true;

	/// <summary>
	/// Full cone width in degrees; launchProjectile and the gizmo use half of it, clamped to 89.9
	/// so its tangent stays finite.
	/// </summary>
	[LoadFromSheet("Dispersion"), Range(0f, 179.9f)]
	public float m_dispersion;

	[Range(0f, 179.9f)]
	public float m_dispersionVertical;

	public bool m_useShotAnimEvents;

	public bool m_waitForArrive;

	public float m_waitAfterArrived;

	/// <summary>
	/// Entry 0 is used for the ballistic bearing and the gizmo; launchProjectile indexes by
	/// barrelIndex, which must be a valid index here.
	/// </summary>
	public Transform[] m_muzzleTransforms;

	private Vehicle m_mountedOnVehicle;

	private Killable m_mountedOn;

	[HideInInspector]
	public Vector2 m_dirTarget = default(Vector2);

	/// <summary>
	/// Set in Awake only for non-building mounts that can rotate; it lets updateTargetRotation aim
	/// at m_idleTargetPos while there is no target.
	/// </summary>
	[HideInInspector]
	public bool m_updateIdleTarget;

	[HideInInspector]
	public Killable m_target;

	[HideInInspector]
	public Transform m_attackTransform;

	[HideInInspector]
	public Vector2 m_rotation = default(Vector2);

	/// <summary>
	/// Ground-plane hit point stored as (world x, world z).
	/// </summary>
	[HideInInspector]
	public Vector2 m_attackHitPos = default(Vector2);

	protected Vector2 m_idleTargetPos = default(Vector2);

	protected float m_angleToTarget;

	protected float m_vertangleToTarget;

	protected float m_targetRotation;

	protected float m_targetVerticalRotation;

	protected bool m_isTargetInRange;

	protected bool m_isTargetInLOS;

	protected bool m_isTargetInLOSWithTolerance;

	private bool m_mountedOnBuilding;

	private float m_localRot = 90f;

	private float m_localVertRot;

	private float m_rootRot;

	public UnitInfoDialog.DisplayWeaponRange m_displayRange;

	public event Action<Killable> m_onNewTarget;

	/// <summary>
	/// Angles run clockwise from +y, matching the Atan2(x, y) convention in updateTargetRotation;
	/// e.g. m_rotation.x = 90 gives about (1, 0).
	/// </summary>
	public Vector2 directtion
	{
		get
		{
			return Quaternion.AngleAxis(-this.m_rotation.x, Vector3.forward) * Vector2.up;
		}
	}

	public Vector3 direction3d
	{
		get
		{
			return Quaternion.AngleAxis(-this.m_rotation.x, Vector3.forward) * Vector3.up;
		}
	}

	public Vector2 attackHitPos
	{
		get
		{
			return this.m_attackHitPos;
		}
	}

	public Vector2 detectedPos
	{
		get
		{
			return this.m_idleTargetPos;
		}
		set
		{
			this.m_idleTargetPos = value;
		}
	}

	public float angleToTarget
	{
		get
		{
			return this.m_angleToTarget;
		}
	}

	public float vertangleToTarget
	{
		get
		{
			return this.m_vertangleToTarget;
		}
	}

	public float targetRotation
	{
		get
		{
			return this.m_targetRotation;
		}
		set
		{
			this.m_targetRotation = value;
		}
	}

	public float targetVerticalRotation
	{
		get
		{
			return this.m_targetVerticalRotation;
		}
	}

	public bool isTargetInRange
	{
		get
		{
			return this.m_isTargetInRange;
		}
	}

	public bool isTargetInLOS
	{
		get
		{
			return this.m_isTargetInLOS;
		}
	}

	public bool isTargetInLOSWithTolerance
	{
		get
		{
			return this.m_isTargetInLOSWithTolerance;
		}
	}

	/// <summary>
	/// Falls back to any Killable when Awake has not resolved the mount yet.
	/// </summary>
	public Killable mountedOn
	{
		get
		{
			if (this.m_mountedOn == null)
			{
				this.m_mountedOn = base.GetComponent<Killable>();
			}
			return this.m_mountedOn;
		}
	}

	public bool isMountedOnBuilding
	{
		get
		{
			return this.m_mountedOnBuilding;
		}
	}

	/// <summary>
	/// Writes are dropped when m_canRotate is false, so a fixed weapon keeps its rotation.
	/// </summary>
	public float localRot
	{
		get
		{
			return this.m_localRot;
		}
		set
		{
			if (this.m_canRotate)
			{
				this.m_localRot = value;
			}
		}
	}

	public float localVertRot
	{
		get
		{
			return this.m_localVertRot;
		}
		set
		{
			if (this.m_canRotate)
			{
				this.m_localVertRot = value;
			}
		}
	}

	public float rootRot
	{
		get
		{
			return this.m_rootRot;
		}
		set
		{
			this.m_rootRot = value;
		}
	}

	/// <summary>
	/// World yaw: mount yaw plus local offset. updateAngleToTarget compares it against
	/// targetRotation.
	/// </summary>
	public float weaponRotation
	{
		get
		{
			return this.mountedOn.transform.rotation.eulerAngles.y + this.localRot;
		}
	}

	public Projectile projectile
	{
		get
		{
			if (this.m_projectile == null)
			{
				this.initProjectile();
			}
			return this.m_projectile;
		}
	}

	public override void Awake()
	{
		base.Awake();
		// Building is checked first; a building mount never gets idle-target updates, and
		// m_mountedOnVehicle stays unset for it.
		this.m_mountedOn = base.GetComponent<Building>();
		this.m_mountedOnBuilding = ((this.m_mountedOn != null) ? true : false);
		if (!this.m_mountedOnBuilding)
		{
			this.m_mountedOn = base.GetComponent<Unit>();
			this.m_mountedOnVehicle = base.GetComponent<Vehicle>();
			if (this.m_canRotate)
			{
				this.m_updateIdleTarget = true;
			}
		}
		if (this.m_mountedOn != null)
		{
			this.m_mountedOn.m_onKilled += new Action(this.onKilled);
		}
		this.m_localRot = 90f;
		// Initial idle point is 10 units along +y from the mount, so the first idle aim has a
		// nonzero direction.
		this.m_idleTargetPos.Set(this.mountedOn.position.x, this.mountedOn.position.y + 10f);
	}

	public float getDesiredFireRange()
	{
		if (this.m_canShootWhileMoving)
		{
			return this.m_fireRangeWhileMoving;
		}
		return this.m_fireRangeMax;
	}

	private void OnEnable()
	{
		this.m_readyToUpdate = true;
	}

	public override void CWOnFirstFrame()
	{
		base.CWOnFirstFrame();
	}

	public override void CWUpdate()
	{
		// Range runs before LOS so that m_attackHitPos is current when the rotation toward it is
		// computed.
		this.updateTargetInRange();
		this.updateTargetInLOS();
		if (this.m_target == null)
		{
			// With no target, a building watches the closest unit within m_detectionRadius. A unit
			// aims at the closest building, else 30 units along its path direction, else 30 units
			// along its facing.
			if (this.isMountedOnBuilding)
			{
				Unit unit = BasicSingleton<BattleController>.instance.findClosestUnitInRange(this.mountedOn.position, 0f, this.m_detectionRadius);
				if (unit != null)
				{
					this.m_idleTargetPos = unit.position;
				}
			}
			else if (this.m_canRotate)
			{
				Building building = BasicSingleton<Playfield>.instance.findClosestBuildingInRadius(this.mountedOn.position, this.m_detectionRadius);
				if (building != null)
				{
					this.m_idleTargetPos = building.position;
				}
				else if (this.m_mountedOnVehicle.hasPath)
				{
					this.m_idleTargetPos = this.mountedOn.position + this.m_mountedOnVehicle.movingDirection * 30f;
				}
				else
				{
					this.m_idleTargetPos = this.mountedOn.position + MathUtil.angle2DirVec(this.mountedOn.transform.rotation.eulerAngles.y) * 30f;
				}
			}
		}
	}

	public override void CWLateUpdate()
	{
	}

	private void onKilled()
	{
		if (this.m_muzzleTransforms != null)
		{
			Transform[] muzzleTransforms = this.m_muzzleTransforms;
			for (int i = 0; i < muzzleTransforms.Length; i++)
			{
				Transform muzzle = muzzleTransforms[i];
				MasterAudio.StopAllSoundsOfTransform(muzzle);
			}
		}
	}

	/// <summary>
	/// Repeating the current target does nothing, so m_onNewTarget fires only on a change; clearing
	/// to null also notifies.
	/// </summary>
	public void setTarget(Killable target)
	{
		if (this.m_target == target)
		{
			return;
		}
		this.m_target = target;
		if (this.m_onNewTarget != null)
		{
			this.m_onNewTarget(target);
		}
	}

	/// <summary>
	/// Atan2(x, y) gives degrees clockwise from +y: a target offset of (1, 0) gives 90 and (0, -1)
	/// gives 180. With no target and no idle updates, the previous yaw is kept. Pitch is solved
	/// only for ballistic projectiles during the Battle state; if no bearing exists, the old pitch
	/// stays.
	/// </summary>
	private float updateTargetRotation()
	{
		if (this.m_target != null)
		{
			Vector2 toTarget = (this.m_attackHitPos - this.mountedOn.position).normalized;
			this.m_targetRotation = Mathf.Atan2(toTarget.x, toTarget.y) * 180f / Mathf.PI;
		}
		else if (this.m_updateIdleTarget)
		{
			Vector2 toIdleTarget = (this.m_idleTargetPos - this.mountedOn.position).normalized;
			this.m_targetRotation = Mathf.Atan2(toIdleTarget.x, toIdleTarget.y) * 180f / Mathf.PI;
		}
		if (this.m_projectile != null && this.m_projectile.m_type == Projectile.Type.Ballistic)
		{
			Quaternion bearing;
			Vector3 muzzlePos = this.m_muzzleTransforms[0].position;
			// The 2D (x, y) point maps to (x, 0, z) on the ground plane for the 3D solver.
			Vector3 aimPoint = (this.m_target != null) ? new Vector3(this.m_attackHitPos.x, 0f, this.m_attackHitPos.y) : new Vector3(this.m_idleTargetPos.x, 0f, this.m_idleTargetPos.y);
			if (BasicSingleton<BattleController>.instance.currentState == BattleController.StateID.Battle)
			{
				if (MathUtil.calcProjectileBearing(muzzlePos, aimPoint, this.m_projectile.m_initialSpeed, out bearing, this.m_projectile.m_ballisticHump, -9.81f))
				{
					// Converts the quaternion's downward-positive x angle to an upward pitch; e.g.
					// 350 becomes 10.
					this.m_targetVerticalRotation = 360f - bearing.eulerAngles.x;
				}
			}
		}
		return this.m_targetRotation;
	}

	/// <summary>
	/// DeltaAngle returns the shortest signed difference, and the absolute value keeps only its
	/// size. For example, a weapon at 350 and a target at 10 give 20. Both the yaw and pitch errors
	/// are stored, and the yaw error is returned.
	/// </summary>
	private float updateAngleToTarget()
	{
		float targetRot = this.updateTargetRotation();
		float yawDelta = Mathf.DeltaAngle(this.weaponRotation, targetRot);
		if (yawDelta < 0f)
		{
			yawDelta = Mathf.Abs(yawDelta);
		}
		if (yawDelta >= 360f)
		{
			yawDelta -= 360f;
		}
		this.m_angleToTarget = yawDelta;
		float pitchDelta = Mathf.DeltaAngle(this.localVertRot, this.targetVerticalRotation);
		if (pitchDelta < 0f)
		{
			pitchDelta = Mathf.Abs(pitchDelta);
		}
		if (pitchDelta >= 360f)
		{
			pitchDelta -= 360f;
		}
		this.m_vertangleToTarget = pitchDelta;
		return yawDelta;
	}

	/// <summary>
	/// Within 1° yaw and 3° pitch, both flags are set. Otherwise strict LOS is false, and the
	/// tolerance flag uses m_angleTolerance with the same 3° pitch limit. For example, with a
	/// tolerance of 5 and a yaw error of 4, LOS is false and the tolerance flag is true.
	/// </summary>
	private void updateTargetInLOS()
	{
		float yawDelta = this.updateAngleToTarget();
		if (yawDelta <= 1f && this.m_vertangleToTarget <= 3f)
		{
			this.m_isTargetInLOSWithTolerance = true;
			this.m_isTargetInLOS = true;
		}
		else
		{
			this.m_isTargetInLOS = false;
			this.m_isTargetInLOSWithTolerance = (yawDelta <= this.m_angleTolerance && this.m_vertangleToTarget <= 3f);
		}
	}

	private bool updateTargetInRange()
	{
		// Buildings get a Transform reference to the target, units a position.
		this.m_isTargetInRange = (this.isMountedOnBuilding ? this.mountedOn.isTargetInRange(ref this.m_attackTransform) : this.mountedOn.isTargetInRange(ref this.m_attackHitPos));
		// When a transform is held, its (x, z) overrides m_attackHitPos.
		if (this.m_attackTransform != null)
		{
			this.m_attackHitPos.Set(this.m_attackTransform.position.x, this.m_attackTransform.position.z);
		}
		return this.m_isTargetInRange;
	}

	/// <summary>
	/// Returns null until a template exists. The clone is activated because the template is kept
	/// inactive.
	/// </summary>
	private Projectile createProjectile()
	{
		if (this.m_projectile == null)
		{
			return null;
		}
		Projectile projectile = UnityEngine.Object.Instantiate<Projectile>(this.m_projectile);
		projectile.gameObject.SetActive(true);
		return projectile;
	}

	/// <summary>
	/// This overload passes the Transform straight through with no dispersion.
	/// </summary>
	public Projectile launchProjectile(Transform target, int barrelIndex = 0)
	{
		Projectile projectile = this.createProjectile();
		if (projectile == null)
		{
			return null;
		}
		projectile.initialize(this.m_muzzleTransforms[barrelIndex], target, this);
		return projectile;
	}

	public Projectile launchProjectile(Vector3 target, int barrelIndex = 0)
	{
		Projectile projectile = this.createProjectile();
		if (projectile == null)
		{
			return null;
		}
		// Horizontal spread moves the point sideways by up to tan(half angle) times the distance.
		// For example, dispersion 10 at distance 50 gives tan 5° ≈ 0.0875, so up to about 4.4
		// units. Vertical spread moves it along the aim line, so it lands short or long, scaled by
		// the same original distance.
		if (this.m_dispersion > 0f || this.m_dispersionVertical > 0f)
		{
			Vector2 toTarget = new Vector2(target.x, target.z) - new Vector2(this.m_muzzleTransforms[barrelIndex].position.x, this.m_muzzleTransforms[barrelIndex].position.z);
			Vector2 aimDir = toTarget.normalized;
			float halfSpreadDeg = Mathf.Clamp(this.m_dispersion / 2f, 0f, 89.9f);
			float maxOffset = Mathf.Tan(Mathf.Deg2Rad * halfSpreadDeg) * toTarget.magnitude;
			float sideOffset = CWRandom.Range(-maxOffset, maxOffset);
			// (y, -x) is aimDir turned 90° clockwise.
			Vector2 sideStep = new Vector2(aimDir.y, -aimDir.x);
			sideStep *= sideOffset;
			target.x += sideStep.x;
			target.z += sideStep.y;
			halfSpreadDeg = Mathf.Clamp(this.m_dispersionVertical / 2f, 0f, 89.9f);
			maxOffset = Mathf.Tan(Mathf.Deg2Rad * halfSpreadDeg) * toTarget.magnitude;
			float aimOffset = CWRandom.Range(-maxOffset, maxOffset);
			Vector2 aimStep = new Vector2(aimDir.x, aimDir.y);
			aimStep *= aimOffset;
			target.x += aimStep.x;
			target.z += aimStep.y;
		}
		projectile.initialize(this.m_muzzleTransforms[barrelIndex], target, this);
		return projectile;
	}

	/// <summary>
	/// Skips creation while peeking; the projectile getter builds the template later on first
	/// access.
	/// </summary>
	public void factoryInit(int level)
	{
		if (!BasicSingleton<PlayfieldPlayerController>.instance.isPeeking())
		{
			this.initProjectile();
		}
	}

	private void initProjectile()
	{
		string projectileName = this.mountedOn.typeName + "_projectile";
		GameObject projectileObject = Singleton<CWFactory>.instance.create(projectileName, -1);
		if (projectileObject != null)
		{
			projectileObject.SetActive(false);
			this.m_projectile = projectileObject.GetComponent<Projectile>();
			// Sheet values are keyed by the mount's level and type name.
			if (PrefabSingleton<Player>.instance.m_enableUpdateFromSheet)
			{
				SheetLoadable.loadParamsFromSheet(projectileObject, this.mountedOn.m_level, this.mountedOn.typeName);
			}
		}
	}

	/// <summary>
	/// The template is a separate factory object, so it is destroyed along with the weapon.
	/// </summary>
	private void OnDestroy()
	{
		if (this.m_projectile != null)
		{
			UnityEngine.Object.Destroy(this.m_projectile.gameObject);
			this.m_projectile = null;
		}
	} 

	/// <summary>
	/// Draws the max-range circle, the horizontal dispersion triangle, an optional vertical one,
	/// and a sphere at the idle aim point. It resolves the mount the same way Awake does, since in
	/// edit mode Awake may not have run.
	/// </summary>
	private void OnDrawGizmos()
	{
		float range = this.m_fireRangeMax;
		Vector3 forward = this.m_muzzleTransforms[0].transform.forward;
		Vector3 side = Vector3.Cross(forward, Vector3.up);
		Vector3 position = this.m_muzzleTransforms[0].transform.position;
		float halfSpreadDeg = Mathf.Clamp(this.m_dispersion / 2f, 0f, 89.9f);
		float spreadTan = Mathf.Tan(Mathf.Deg2Rad * halfSpreadDeg);
		if (this.m_mountedOn == null)
		{
			this.m_mountedOn = base.GetComponent<Building>();
			this.m_mountedOnBuilding = ((this.m_mountedOn != null) ? true : false);
			if (!this.m_mountedOnBuilding)
			{
				this.m_mountedOn = base.GetComponent<Unit>();
			}
		}
		GizmosExtra.GizmosDrawCircle(this.m_mountedOn.transform.position, Vector3.up, range, 30);
		Debug.DrawLine(position, position + range * (forward - spreadTan * side));
		Debug.DrawLine(position, position + range * (forward + spreadTan * side));
		Debug.DrawLine(position + range * (forward - spreadTan * side), position + range * (forward + spreadTan * side));
		if (this.m_dispersionVertical > 0f)
		{
			halfSpreadDeg = Mathf.Clamp(this.m_dispersionVertical / 2f, 0f, 89.9f);
			spreadTan = Mathf.Tan(Mathf.Deg2Rad * halfSpreadDeg);
			Vector3 up = Vector3.up;
			Debug.DrawLine(position, position + range * (forward - spreadTan * up));
			Debug.DrawLine(position, position + range * (forward + spreadTan * up));
			Debug.DrawLine(position + range * (forward - spreadTan * up), position + range * (forward + spreadTan * up));
		}
		Gizmos.DrawWireSphere(new Vector3(this.m_idleTargetPos.x, 0f, this.m_idleTargetPos.y), 3f);
	}
}
