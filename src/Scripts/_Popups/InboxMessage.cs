/*
 * Plain data for one inbox entry, passed by reference so the screen's list and its rows share the
 * same read flag.
 */
using System;

public class InboxMessage
{
	public string m_titleTerm;
	public string m_descriptionTerm;
	public string m_videoUrl;
	public DateTime m_date = new DateTime(0);
	public LogoType m_logoType = LogoType.brinorio;
	public bool m_read;
	
	public enum LogoType
	{
		maintenance,
		brinorio,
		twitter,
		facebook,
		youtube
	}
}
