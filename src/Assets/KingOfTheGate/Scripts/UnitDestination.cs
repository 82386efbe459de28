/*
 * Stores a 2D destination point and the id of whatever occupies it, with 0 meaning free.
 */
using UnityEngine;

public class UnitDestination{
	private int m_occupied=0;
	private Vector2 m_position=new Vector2(0f,0f);

	public void occupy( int id ){
		m_occupied=id;
	}

	public void free(){
		m_occupied=0;
	}

	public Vector2 position{
		get{
			return m_position;
		}
		set{
			m_position=value;
			// Moving the point also releases any occupant.
			m_occupied=0;
		}
	}

	public int occupiedBy{
		get{
			return m_occupied;
		}
	}
}
