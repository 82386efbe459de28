/*
 * Keeps a shared static logger that sends text to the Unity console and to on-screen labels, with
 * optional time prefixes. Start copies the inspector settings into static fields and then, at the
 * end of every frame, clears the screen lines. So screen text drawn by OnGUI lasts one frame and
 * must be written again each frame to stay visible. Screen lines are pooled LogText records kept
 * in a fixed array, filled in write order.
 */
using System.Collections;
using UnityEngine;

public class Log : MonoBehaviour
{
	/// <summary>
	/// Capacity of the screen-line array; screenWrite clamps the line count to this size minus one.
	/// </summary>
	private const int kMaxLogTextCount = 50;
	public bool _prefixTime = true;
	public bool _isFileEnabled = false;
	public bool _isConsoleEnabled = true;
	public bool _isScreenEnabled = true;
	public bool _fileFlushPerWrite = false;
	public int _screenFontSize = 12;
	public Color _screenForeColor = Color.black;
	public string _filePath = ".\\Log.txt";

	/// <summary>
	/// Static state read by every static method; these defaults apply until Start copies the
	/// inspector values over them.
	/// </summary>
	static string m_filePath = ".\\Log.txt";
	static bool m_prefixTime = true;
	static int m_lineHeight = 18;
	static bool m_isEnabled = true;
	static bool m_isFileEnabled = false;
	static bool m_isScreenEnabled = true;
	static bool m_isConsoleEnabled = true;
	static bool m_fileFlushPerWrite = true;
	static int m_fontSize = 12;
	static Color m_foreColor = Color.black;
	static LogText[] m_Lines = new LogText[kMaxLogTextCount];
	static int m_lineIndex = 0;
	static Rect m_lineRect = new Rect();

	// Use this for initialization
	public IEnumerator Start()
	{
		filePath = _filePath;
		fontSize = _screenFontSize;
		foreColor = _screenForeColor;
		// Row spacing follows the font size: the default font size of 12 gives 18-pixel rows.
		lineHeight = _screenFontSize + 6;
		prefixTime = _prefixTime;
		isFileEnabled = _isFileEnabled;
		isScreenEnabled = _isScreenEnabled;
		isConsoleEnabled = _isConsoleEnabled;
		fileFlushPerWrite = _fileFlushPerWrite;

		var wait = new WaitForEndOfFrame();
		// Runs for the object's lifetime; OnGUI draws before the end of the frame, so each line is
		// drawn and then released in the same frame.
		while (true) {
			yield return wait;
			clear();
		}

	}

	public void OnDestroy()
	{
		Close();
	}

	public void OnGUI()
	{
		render();
	}

	public static string filePath{
		get { return m_filePath; }
		set { m_filePath = value; }
	}

	public static bool prefixTime{
		get { return m_prefixTime; }
		set { m_prefixTime = value; }
	}

	public static int lineHeight{
		get { return m_lineHeight; }
		set { m_lineHeight = value; }
	}

	public static bool isEnabled{
		get { return m_isEnabled; }
		set { m_isEnabled = value; }
	}

	public static bool isFileEnabled{
		get { return m_isFileEnabled; }
		set { m_isFileEnabled = value; }
	}

	public static bool isScreenEnabled{
		get { return m_isScreenEnabled; }
		set { m_isScreenEnabled = value; }
	}

	public static bool isConsoleEnabled{
		get { return m_isConsoleEnabled; }
		set { m_isConsoleEnabled = value; }
	}

	public static bool fileFlushPerWrite{
		get { return m_fileFlushPerWrite; }
		set { m_fileFlushPerWrite = value; }
	}

	public static int fontSize{
		get { return m_fontSize; }
		set { m_fontSize = value; }
	}

	public static Color foreColor{
		get { return m_foreColor; }
		set { m_foreColor = value; }
	}

	public static void write(string text)
	{
		if (!m_isEnabled) return;
		if (m_isFileEnabled) fileWrite(text);
		if (m_isScreenEnabled) screenWrite(text);
		if (m_isConsoleEnabled) consoleWrite(text);
	}

	public static void fileScreenWrite(string text, int line)
	{
		if (!m_isEnabled) return;
        if (m_isScreenEnabled) screenWrite(text, line);
    }

	public static void fileWrite(string text)
	{
		if (!m_isEnabled) return;
		if (m_prefixTime) text = string.Format("[{0:f4}] {1}", Time.time, text);
    }

	public static void consoleScreenWrite(string text)
	{
		if (!m_isEnabled) return;
		consoleWrite(text);
		screenWrite(text);
    }

	public static void consoleScreenWrite(string text, int line)
	{
		if (!m_isEnabled) return;
		consoleWrite(text);
		screenWrite(text, line);
    }

	public static void consoleWrite(string text)
	{
		if (!m_isEnabled) return;
		if (m_prefixTime) text = string.Format("[{0:f4}] {1}", Time.time, text);
		Debug.Log(text);
    }

	public static void consoleWrite(string text, bool rPrefixTime)
	{
		if (!m_isEnabled) return;
        // The time is added only when both the global setting and this call's flag are true.
        if (m_prefixTime && rPrefixTime) text = string.Format("[{0:f4}] {1}", Time.time, text);
        Debug.Log(text);
    }

	public static void consoleWriteWarning(string text)
	{
		if (!m_isEnabled) return;
		if (m_prefixTime) text = string.Format("[{0:f4}] {1}", Time.time, text);
		Debug.LogWarning(text);
    }

	public static void consoleWriteError(string text)
	{
		if (!m_isEnabled) return;
		if (m_prefixTime) text = string.Format("[{0:f4}] {1}", Time.time, text);
		Debug.LogError(text);
	}

	public static void screenWrite(string text)
	{
		if (!m_isEnabled) return;
		// Places the text one row below the lines already written this frame; for example, with
		// two lines already written and an 18-pixel row, it lands at y = 36.
		screenWrite(text, 10, m_lineIndex * m_lineHeight);
	}

	public static void screenWrite(int line, params string[] text)
	{
		if (!m_isEnabled) return;
		// Joins the parts with spaces, so (1, "a", "b") shows "a b" at y = 18.
		string s = string.Join(" ", text);
		screenWrite(s, 10, line * m_lineHeight);
	}

	public static void screenWrite(string text, int line)
	{
		if (!m_isEnabled) return;
		screenWrite(text, 10, line * m_lineHeight);
	}

	public static void screenWrite(string text, int x, int y)
	{
		if (!m_isEnabled) return;
		if (m_prefixTime) text = string.Format("[{0:f4}] {1}", Time.time, text);
		var lt = LogText.allocate(text, x, y);
		// The modulo keeps the slot in range, and the clamp holds the count at 49 once 50 lines
		// exist, so each further write reuses slot 49.
		m_Lines[m_lineIndex % kMaxLogTextCount] = lt;
		++m_lineIndex;
		if (m_lineIndex >= kMaxLogTextCount) m_lineIndex = kMaxLogTextCount - 1;
	}

	public static void render()
	{
		if (!m_isEnabled) return;

		// The style's white text is tinted by GUI.contentColor, so the colour on screen comes from
		// m_foreColor.
		var style = new GUIStyle();
        style.alignment = TextAnchor.UpperLeft;
		style.normal.textColor = Color.white;
        style.fontSize = m_fontSize;
		GUI.contentColor = m_foreColor;
        GUI.backgroundColor = Color.green;

		// Only slots below m_lineIndex are drawn, each in a 900-pixel-wide rectangle at its stored
		// position.
		for (int i = 0; i < m_lineIndex; ++i) {
			var lt = m_Lines[i];
			m_lineRect.x = lt.m_x;
			m_lineRect.y = lt.m_y;
			m_lineRect.width = 900;
			m_lineRect.height = m_lineHeight;
			GUI.Label(m_lineRect, lt.m_text, style);
		}
	}

	public static void clear()
	{
		// Returns this frame's records to the pool so the next frame can reuse them; the array
		// slots keep their references but are not drawn until they are rewritten.
		for (int i = 0; i < m_lineIndex; ++i) LogText.release(m_Lines[i]);
		m_lineIndex = 0;
	}


	public static void Close()
	{
	}

}


/// <summary>
/// Holds the text and position of one screen line, with instances taken from and returned to a
/// shared static pool.
/// </summary>
public class LogText
{
	public string m_text;
	public int m_x, m_y;

	static ObjectPool<LogText> m_pool = new ObjectPool<LogText>(20, 5);
	public static int length{ get { return m_pool.length; } }

	public static LogText allocate()
	{
		// A pooled instance can still hold old values, so every field is reset here.
		var instance = m_pool.allocate();
		instance.m_text = string.Empty;
		instance.m_x = 0;
		instance.m_y = 0;
		return instance;
	}

	public static LogText allocate(string text, int x, int y)
	{
		var instance = m_pool.allocate();
		instance.m_text = text;
		instance.m_x = x;
		instance.m_y = y;
		return instance;
	}

	public static void release(LogText instance)
	{
		// Null slots are skipped, so clearing an array that was never filled is harmless.
		if (instance == null) return;
		m_pool.release(instance);
	}
}
