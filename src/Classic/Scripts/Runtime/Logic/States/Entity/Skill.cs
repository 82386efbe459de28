/*
 * Base skill over StateFX with an instant flag and an empty, overridable activate.
 */
using UnityEngine;
using System;

[System.Serializable]
public class Skill : StateFX
{
	public bool m_instant;

	public Skill() : base() { }

	public virtual void activate()
	{}
}
