using System.ComponentModel;

namespace DockManger.Model
{
    /// <summary>
    /// Change notification shared by the window's models; RefreshUI makes every binding re-read.
    /// </summary>
    internal abstract class ModelBase : INotifyPropertyChanged, IModelUIRefresh
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void RefreshUI()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
