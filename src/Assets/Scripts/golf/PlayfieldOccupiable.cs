/*
 * Tracks a spot on the playfield by position and size, recording which id occupies it; an id of 0
 * means free.
 */
using UnityEngine;

public class PlayfieldOccupiable {
	
	public float size {
		get { return m_size; }
		set { m_size = value; }
	}

	public void occupy( int id ) {
		m_occupiedBy = id;
	}
	
	public void free() {
		m_occupiedBy = 0;
	}
	
	public Vector2 position {
		get { return m_position; }
		// Moving the spot also frees it.
		set { m_position = value; m_occupiedBy = 0; }
	}
	
	public int occupiedBy {
		get { return m_occupiedBy; }
	}

	private int m_occupiedBy=0;
	private float m_size;
	private Vector2 m_position = new Vector2( 0f,0f );
}
