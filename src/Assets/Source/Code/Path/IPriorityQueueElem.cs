/**
 * An element of a PriorityQueue: CompareTo > 0 means it comes out before the other; index is its place in the heap.
 */
public interface IPriorityQueueElem<T> {

	int CompareTo(T other);

	int index { get; set; }
}
