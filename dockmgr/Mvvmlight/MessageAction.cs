namespace DockManger.Mvvmlight
{
    /// <summary>
    /// One registration with the messenger: the action to run for a message of type TMessage and
    /// the object that registered it.
    /// </summary>
    public class MessageAction<TMessage>
    {
        public Del_RegisterAction<TMessage> Action { get; set; }

        public object ActionObj { get; set; }
    }
}
