using System;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// A token that restores a previous behavior when it is disposed.
  /// </summary>
  public abstract class RestoreToken : IDisposable
  {
    /// <summary>
    /// Restores the behavior that was in effect when this token was created.
    /// </summary>
    /// <remarks>
    /// This method is equivalent to calling <see cref="System.IDisposable.Dispose"/>.
    /// </remarks>
    public abstract void Restore();

    void IDisposable.Dispose()
    {
      // Dispose and Restore run the same action, so a using block restores the state; a second
      // call runs the action again.
      Restore();
    }

    internal static RestoreToken Create(Action action = null)
    {
      return new RestoreTokenImpl(action);
    }

    sealed class RestoreTokenImpl : RestoreToken
    {
      readonly Action restoringAction;

      internal RestoreTokenImpl(Action action = null)
      {
        // A null action becomes an empty delegate, so Restore never has to check for null.
        restoringAction = action ?? delegate { };
      }

      public override void Restore()
      {
        restoringAction();
      }
    }
  }
}
