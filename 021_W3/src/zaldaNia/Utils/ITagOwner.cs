namespace zaldaNia.Utils
{
  /// <summary>An item that carries a user object.</summary>
  public interface ITagOwner
  {
    /// <summary>Gets or sets the user object.</summary>
    object Tag { get; set; }
  }
}
