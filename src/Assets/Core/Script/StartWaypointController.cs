using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A marker that scales in, stays while a troop's units have not yet left their start, then shrinks
/// and destroys itself. Update dispatches on state: 0 fade-in, 1 normal, 2 fade-out.
/// </summary>
public class StartWaypointController : MonoBehaviour {


	int state = 0;
	float maxLifeSpan = 16.0f;
	float minLifeSpan = 0.5f;
	float fadeintime =0.3f;
	float timer = 0.0f;
	List<Unit> unitlist = new List<Unit>();
	Vector2 startpos;
	public void setUnits(BattleTroop troop){
		unitlist = new List<Unit>(troop.m_units);
		startpos = new Vector2(transform.position.x,transform.position.z);
	}

	// Use this for initialization
	void OnEnable () {
		timer = fadeintime;
		state = 0;
		float scale = GameController.deltaTime;
		// Starts at a tiny scale equal to the frame's deltaTime.
		transform.localScale = new Vector3(scale,scale,scale);
	}
	
	void fadein () {
		timer -= GameController.deltaTime;
		if(timer <=0.0f){
			timer = 0.0f;
		}
		float scale =((fadeintime-timer)/fadeintime);
		scale = 1.0f- scale;
		// Ease-out curve 1-(1-t)²; halfway (timer 0.15 of 0.3) gives 0.75.
		scale*=scale;
		scale = 1.0f- scale;
		transform.localScale = new Vector3(scale,scale,scale);

		if(timer==0.0f){
			state = 1;
			timer = maxLifeSpan;
		}

	}
	void checkunits(){
		if(unitlist.Count == 0){
			return;
		}
		for(int i = 0; i < unitlist.Count; i++){
			if(unitlist[i].enabled == false){
				continue;
			}
			Vector2 basepos = unitlist[i].m_startPos;
			Vector2 targetpos = unitlist[i].targetPos;
			Vector2 currentpos = unitlist[i].position;
			
			// A unit is dropped once its target differs from its start, or while it is within 1
			// unit of its start.
			if(((targetpos-basepos).sqrMagnitude > 0.01f) ||
			   ((currentpos -basepos).sqrMagnitude < 1.0f)){
				
				unitlist.RemoveAt(i);
				// Steps back so the element shifted into slot i is checked.
				i--;
			}
			
		}
		if(unitlist.Count == 0){
			// The early return above keeps this from resetting the timer every frame once the list
			// is empty.
			timer = minLifeSpan;
		}
	}
	void normal(){
		checkunits();
		timer -= GameController.deltaTime;
		if(timer <=0.0f){
			timer = fadeintime;
			state = 2;
		}
	}
	void fadeout(){
		timer -= GameController.deltaTime;
		if(timer <=0.0f){
			Destroy(gameObject);
			return;
		}
		float scale =((timer)/fadeintime);
		// Shrinks quadratically; timer 0.15 gives scale 0.25.
		scale *=scale;
		transform.localScale = new Vector3(scale,scale,scale);
	}
	void Update () {
		switch(state){
		
		case 0:
			fadein ();
			break;
		case 1:
			normal();
			break;
		case 2:
			fadeout();
			break;
		}
		
	}
	void OnDrawGizmos(){
		if(!Application.isEditor) return;
		for(int i = 0; i < unitlist.Count;i++){
			Unit unit = unitlist[i];
			Vector3 fromPos = unit.transform.position;
			Vector3 toPos = new Vector3(unit.m_startPos.x,0,unit.m_startPos.y);
			
			Debug.DrawLine(fromPos,toPos);
			
		}
		
	}
}
