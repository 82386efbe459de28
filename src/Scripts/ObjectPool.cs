using System.Collections.Generic;

/**
 * Keeps released objects for reuse; makes growBy new ones when it runs out.
 */
public class ObjectPool<T> where T : class, new() {

	readonly Stack<T> m_free = new Stack<T>();
	readonly int m_growBy;

	public ObjectPool(int initialCount, int growBy) {
		m_growBy = growBy;
		grow(initialCount);
	}

	public int length {
		get { return m_free.Count; }
	}

	public T allocate() {
		if (m_free.Count == 0) {
			grow(m_growBy);
		}
		return m_free.Pop();
	}

	public void release(T instance) {
		m_free.Push(instance);
	}

	void grow(int count) {
		for (int i = 0; i < count; i++) {
			m_free.Push(new T());
		}
	}
}
