using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
  /// <summary>
  /// Associates values with keys; reading a key without a value gives the mapper's default.
  /// </summary>
  public interface IMapper<K, V>
  {
    /// <summary>Gets or sets the value that is associated with the key.</summary>
    V this[[CanBeNull] K key] { get; set; }
  }
}
