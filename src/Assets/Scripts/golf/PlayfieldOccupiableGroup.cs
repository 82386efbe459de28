/*
 * Keeps playfield spots in a list and searches them: findNearest takes the first spot inside a
 * radius, occupied or not, findClosestOccupiable takes the nearest free one, and reset frees all.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayfieldOccupiableGroup {
	public List<PlayfieldOccupiable> occupiables {
		get { return m_occupiables; }
	}

	public void add( PlayfieldOccupiable occ ) {
		m_occupiables.Add( occ );
	}

	public PlayfieldOccupiable findNearest( Vector2 pos, float threshold ) {
		float qthr = threshold*threshold;

		foreach( PlayfieldOccupiable po in m_occupiables ) {
			Vector2 d = po.position-pos;
			// Squared distances avoid a square root, and list order decides, so this returns the
			// first hit rather than the closest; a spot exactly at the threshold misses.
			if( d.SqrMagnitude() - qthr < 0 ) {
				return po;
			}
		}

		return null;
	}

	public PlayfieldOccupiable findClosestOccupiable( Vector2 pos ) {
		PlayfieldOccupiable bestPos=null;
		float bestDist=float.PositiveInfinity;

		foreach( PlayfieldOccupiable po in m_occupiables ) {
			if( po.occupiedBy == 0 ) {
				float dist = (po.position - pos).sqrMagnitude;
				
				if( dist < bestDist ) {
					bestDist = dist;
					bestPos = po;
				}
			}
		}
		
		// Null when the list is empty or every spot is occupied.
		return bestPos;
	}

	public void reset() {
		foreach( PlayfieldOccupiable po in m_occupiables ) {
			po.free();
		}
	}

	List<PlayfieldOccupiable> m_occupiables = new List<PlayfieldOccupiable>();
}
