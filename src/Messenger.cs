using System;
using System.Collections.Generic;

public enum Msg {
	SendCommand
}

/// <summary>
/// Carries a posted message to the handlers registered for it. A message that nobody handles is
/// dropped.
/// </summary>
public class Messenger {
	public static readonly Messenger Global = new Messenger();

	private Dictionary<Msg, Delegate> handlers = new Dictionary<Msg, Delegate>();

	public void AddListener<T1, T2>(Msg msg, Action<T1, T2> handler) {
		lock (handlers) {
			handlers.TryGetValue(msg, out Delegate existing);
			handlers[msg] = Delegate.Combine(existing, handler);
		}
	}

	public void RemoveListener<T1, T2>(Msg msg, Action<T1, T2> handler) {
		lock (handlers) {
			if (handlers.TryGetValue(msg, out Delegate existing)) {
				handlers[msg] = Delegate.Remove(existing, handler);
			}
		}
	}

	public void Post<T1, T2>(Msg msg, T1 arg1, T2 arg2) {
		Delegate handler;
		lock (handlers) {
			handlers.TryGetValue(msg, out handler);
		}
		(handler as Action<T1, T2>)?.Invoke(arg1, arg2);
	}
}
