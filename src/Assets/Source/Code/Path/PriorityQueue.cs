/**
 * A binary heap: removeFirst gives the element that compares highest.
 */
public class PriorityQueue<T> where T : class, IPriorityQueueElem<T> {

	readonly T[] m_items;
	int m_count;

	public PriorityQueue(int capacity) {
		m_items = new T[capacity];
	}

	public int count {
		get { return m_count; }
	}

	/// <summary>
	/// Callers must keep count below the capacity given to the constructor.
	/// </summary>
	public void add(T item) {
		item.index = m_count;
		m_items[m_count++] = item;
		sortUp(item);
	}

	public T removeFirst() {
		T first = m_items[0];
		// Needs count > 0.
		m_count--;
		if (m_count > 0) {
			m_items[0] = m_items[m_count];
			m_items[0].index = 0;
			sortDown(m_items[0]);
		}
		// Clears the vacated slot so the array holds no reference to a removed element.
		m_items[m_count] = null;
		return first;
	}

	public bool contains(T item) {
		// The slot check rejects removed elements, whose index may still point inside the heap.
		return item.index >= 0 && item.index < m_count && m_items[item.index] == item;
	}

	/// <summary>
	/// Only sifts upward, so it suits only changes that make the item compare higher.
	/// </summary>
	public void updateItem(T item) {
		sortUp(item);
	}

	void sortUp(T item) {
		while (item.index > 0) {
			// The parent of slot i is (i - 1) / 2; e.g. slot 5's parent is slot 2.
			T parent = m_items[(item.index - 1) / 2];
			if (item.CompareTo(parent) <= 0) {
				return;
			}
			swap(item, parent);
		}
	}

	void sortDown(T item) {
		while (true) {
			int left = item.index * 2 + 1;
			if (left >= m_count) {
				return;
			}
			int best = left;
			if (left + 1 < m_count && m_items[left + 1].CompareTo(m_items[left]) > 0) {
				best = left + 1;
			}
			if (m_items[best].CompareTo(item) <= 0) {
				return;
			}
			swap(item, m_items[best]);
		}
	}

	/// <summary>
	/// Moves both elements and swaps their stored indices, so each index keeps matching its slot.
	/// </summary>
	void swap(T a, T b) {
		int indexA = a.index;
		m_items[indexA] = b;
		m_items[b.index] = a;
		a.index = b.index;
		b.index = indexA;
	}
}
