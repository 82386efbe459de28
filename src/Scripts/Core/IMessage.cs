/**
 * A message that MessageDispatcher delivers to the listeners of its type.
 */
public interface IMessage {

	object data { get; }
}
