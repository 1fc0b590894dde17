using System.Collections.Generic;

namespace DockManger.Mvvmlight
{
    /// <summary>
    /// Delivers a message to every action registered under the same token for the message's type.
    /// Tokens are compared with Equals, so enum tokens of different enum types never meet even when
    /// their numbers are equal.
    /// </summary>
    public class Messenger
    {
        public static Messenger Default { get; } = new Messenger();

        private readonly object locker = new object();
        private readonly Dictionary<object, List<object>> registrations = new Dictionary<object, List<object>>();

        public void Register<TMessage>(MessageAction<TMessage> action, object token)
        {
            lock (locker)
            {
                if (!registrations.TryGetValue(token, out var list))
                {
                    list = new List<object>();
                    registrations.Add(token, list);
                }
                list.Add(action);
            }
        }

        public void Send<TMessage>(TMessage msg, object token)
        {
            List<object> list;
            lock (locker)
            {
                if (!registrations.TryGetValue(token, out list))
                {
                    return;
                }
                list = new List<object>(list);
            }
            foreach (var item in list)
            {
                if (item is MessageAction<TMessage> action)
                {
                    action.Action?.Invoke(msg);
                }
            }
        }
    }
}
