/*
 * Forwards a method name to this object and its ancestors through SendMessageUpwards.
 */
using UnityEngine;

public class DummySendMessage : MonoBehaviour {

    public void sendMessageProxy(string message) {
        SendMessageUpwards(message);
    }

}
