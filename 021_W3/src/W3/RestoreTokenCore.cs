/*
 * Collects undo actions and runs them newest-first on Restore, then empties its list so a second
 * Restore does nothing. Tokens of this class are merged by copying their actions; other tokens
 * join as one action.
 */
namespace W3
{
    using System;
    using System.Collections.Generic;
    using zaldaNia.Layout.Graph;

    /// <summary>
    /// Simple restore token that uses an internal list to store <see cref="Action"/>s that
    /// are invoked in reverse order upon <see cref="Restore"/>.
    /// </summary>
    internal class RestoreTokenCore : RestoreToken
    {
        private readonly List<Action> actions = new List<Action>();

        internal RestoreTokenCore()
        {
        }

        internal RestoreTokenCore(Action action)
        {
            AddAction(action);
        }

        internal RestoreTokenCore(RestoreToken token)
        {
            AddToken(token);
        }

        public override void Restore()
        {
            // Walking backwards makes the most recently added action run first.
            for (var i = actions.Count - 1; i >= 0; i--)
            {
                actions[i]();
            }

            Clear();
        }

        internal void AddAction(Action action)
        {
            actions.Add(action);
        }

        internal void AddToken(RestoreToken token)
        {
            if (token == null)
            {
                return;
            }

            var tmp = token as RestoreTokenCore;
            if (tmp != null)
            {
                // The other token keeps its own list, so restoring both would run these actions
                // twice.
                actions.AddRange(tmp.actions);
            }
            else
            {
                actions.Add(token.Restore);
            }
        }

        internal void Clear()
        {
            actions.Clear();
        }
    }
}
