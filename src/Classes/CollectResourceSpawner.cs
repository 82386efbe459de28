/*
 * Turns a collected resource amount into a stream of flying collector objects. The static entry
 * point scales the amount down and starts a coroutine on the single registered instance. That
 * coroutine picks the prefab and HUD icon for the resource type and spawns collectors at the
 * source over a bounded time span. Each collector is then set up through CollectResource.create.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class CollectResourceSpawner : MonoBehaviour {

	[Header("Icons on HUD")]
	public GameObject iridiumIcon;
	public GameObject carbonIcon;
	public GameObject uraniumIcon;
	public GameObject quantaIcon;

	[Header("Collector prefabs")]
	public GameObject iridiumCollector;
	public GameObject carbonCollector;
	public GameObject uraniumCollector;
	public GameObject quantaCollector;

	[Tooltip("Will be SELF if not set")]
	public Transform spawnedCollectorsHolder;

    [Tooltip("Absolute maximum time of all flyups spawning")]
    [Range(0.001f, 5.0f)]
    [Header("Settings")]
    public float fullTimeSpan = 0.5f;

    [Tooltip(
        "Until this flyup amount, overall timespan will decrease. " +
        "Above this amount, the timespan will cap at fullTimeSpan")]
    [Range(1, 100)]
    public int minimumAmountToFullTimeSpan = 20;

    [Tooltip(
		"Collecting x amount of resource should produce x/flyUpMultiplier amount of flyups")]
	[Range(0.0001f, 1.0f)]
	public float _flyUpmultiplier = 0.1f;

	/// <summary>
	/// Single active spawner; only the first one to run Start takes this slot.
	/// </summary>
	static CollectResourceSpawner instance = null;

	void Start() {
		if(instance == null) {
			instance = this;
		} else {
			// Later spawners destroy their whole GameObject and skip the setup below.
			Destroy(gameObject);
			return;
		}

		if(spawnedCollectorsHolder == null) {
			spawnedCollectorsHolder = transform;
		}

		// Fills the shared Animator hash that CollectResource.create uses for the spin speed.
		CollectResource.rotationSpeedId = Animator.StringToHash("RotationSpeed");
	}

	public static void spawnCollectResource(eResourceType resourceType, GameObject source, int amount, bool fromScreenSpace = false) {
		// Until a spawner has run Start, requests are dropped without a message.
		if (instance == null) { return; }

		// Rounded up, so any positive amount gives at least one collector, e.g. 35 × 0.1 = 3.5
		// becomes 4; zero or negative amounts spawn nothing.
		amount = Mathf.CeilToInt(amount * instance._flyUpmultiplier);

		instance.StartCoroutine(instance.spawnCollector(resourceType, source, amount, fromScreenSpace));
	}

	IEnumerator spawnCollector(eResourceType resourceType, GameObject source, int amount, bool fromScreenSpace) {
		GameObject collectorPrefab = null;
		GameObject target = null;

		// A type without a case leaves the prefab null and ends in the error branch below.
		switch (resourceType) {
		case eResourceType.Iridium:
			collectorPrefab = iridiumCollector;
			target = iridiumIcon;
			break;
		case eResourceType.Carbon:
			collectorPrefab = carbonCollector;
			target = carbonIcon;
			break;
		case eResourceType.Uranium:
			collectorPrefab = uraniumCollector;
			target = uraniumIcon;
			break;
		case eResourceType.Quanta:
			collectorPrefab = quantaCollector;
			target = quantaIcon;
			break;
		}
		

		if(collectorPrefab == null) {
			Debug.LogError("collectorPrefab = null!");
			// Debug.Break pauses the editor as soon as the prefab is found missing.
			Debug.Break();
			yield break;
		}
		if(source == null) {
			Debug.LogError("CollectResourceSpawner.spawnCollector(): source gameobject is null, cancelling iteration.");
			yield break;
		}

        float remainingAmount = amount;
        // Small batches spawn faster than large ones, e.g. 4 collectors with minimum 20 and span
        // 0.5 give 40 per second, done in 0.1 s, while 50 give 100 per second and take the full
        // 0.5 s.
        float amountPerSec = Mathf.Max(
            minimumAmountToFullTimeSpan, 
            remainingAmount) / fullTimeSpan;

        while (remainingAmount > 0)
        {
            float oldRemainingAmount = remainingAmount;
            remainingAmount = Mathf.Max(0, remainingAmount - amountPerSec * Time.deltaTime);
            // The fractional remainder carries over between frames, e.g. 4 minus 40 × 0.016 leaves
            // 3.36, so floor(4) − floor(3.36) = 1 collector; the totals always add up to amount.
            int amountOnThisFrame = 
                Mathf.FloorToInt(oldRemainingAmount) - 
                Mathf.FloorToInt(remainingAmount);

            for (int i = 0; i < amountOnThisFrame; i++) {
		        GameObject collectorGo = Instantiate(collectorPrefab);

                collectorGo.transform.SetParent(spawnedCollectorsHolder);
				collectorGo.transform.position = source.transform.position;

				CollectResource collector = collectorGo.GetComponent<CollectResource>();

				// Prefabs without CollectResource are still placed at the source but are never set
				// up.
				if(!!collector) {
					bool success = collector.create(source, target);
					if (!success) {
						Destroy(collectorGo);
						Debug.LogError("CollectResourceSpawner.spawnCollector(): Collector.create() failed, cancelling.");
						// A failed create stops the whole remaining sequence, not only this
						// collector.
						yield break;
					}
					// Set after create, so the placement done inside create uses the prefab's
					// value, and this flag applies from the next update.
					collector.m_fromScreenSpace = fromScreenSpace;
				}
            }
            // One batch per frame; the rate uses Time.deltaTime, so slow frames spawn larger
            // batches.
            yield return new WaitForEndOfFrame();
        }
    }

}
