/*
 * Generic message callbacks: one returns nothing and the other returns an int.
 */
namespace DockManger.Mvvmlight
{
    public delegate void Del_RegisterAction<TMessage>(TMessage msg);
    public delegate int Del_RegisterFunction<TMessage>(TMessage msg);
}
