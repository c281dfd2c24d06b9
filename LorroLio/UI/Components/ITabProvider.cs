namespace LorroLio.UI.Components
{
    /// <summary>
    /// Marks a view model that provides one page of a pager.
    /// </summary>
    public interface ITabProvider
    {
    }
}
