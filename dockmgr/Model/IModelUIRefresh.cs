/*
 * Internal contract for models that can refresh their UI through RefreshUI.
 */
namespace DockManger.Model
{
    interface IModelUIRefresh
    {
        void RefreshUI();
    }
}
