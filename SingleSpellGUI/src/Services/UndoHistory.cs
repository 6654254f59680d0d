using System;
using System.Collections.Generic;
using System.Linq;

namespace SingleSpellGUI.Services
{
    /// <summary>
    /// Records property changes and named actions for undo and redo, keeping at most limit undo
    /// steps; a new step clears the redo steps, and a transaction undoes as one step. Changes made
    /// while undoing or redoing are not recorded. Actions are replayed through the callback with
    /// (name, args, redo).
    /// </summary>
    public class UndoHistory : IDisposable
    {
        private class Entry
        {
            public object Target;
            public string PropertyName;
            public object OldValue;
            public object NewValue;
            public string ActionName;
            public object Args;
        }

        private readonly Action<string, object, bool> _callback;
        private readonly int _limit;
        private readonly LinkedList<List<Entry>> _undo = new LinkedList<List<Entry>>();
        private readonly Stack<List<Entry>> _redo = new Stack<List<Entry>>();
        private List<Entry> _transaction;
        private bool _replaying;

        public UndoHistory(Action<string, object, bool> callback, int limit)
        {
            _callback = callback;
            _limit = limit;
        }

        /// <summary>Undo sets the target's property back to oldValue, redo to newValue.</summary>
        public void AddPropertyHistory(object target, string propertyName, object oldValue, object newValue)
        {
            Add(new Entry { Target = target, PropertyName = propertyName, OldValue = oldValue, NewValue = newValue });
        }

        public void AddActionHistory(string actionName, object args)
        {
            Add(new Entry { ActionName = actionName, Args = args });
        }

        public void StartTransaction()
        {
            _transaction = new List<Entry>();
        }

        /// <summary>Records what was added since StartTransaction as one step, if anything.</summary>
        public void EndTransaction()
        {
            var step = _transaction;
            _transaction = null;
            if (step != null && step.Any()) Push(step);
        }

        public bool HasUndoHistory()
        {
            return _undo.Any();
        }

        public bool HasRedoHistory()
        {
            return _redo.Any();
        }

        public void Undo()
        {
            if (!_undo.Any()) return;
            var step = _undo.Last.Value;
            _undo.RemoveLast();
            Replay(Enumerable.Reverse(step), false);
            _redo.Push(step);
        }

        public void Redo()
        {
            if (!_redo.Any()) return;
            var step = _redo.Pop();
            Replay(step, true);
            _undo.AddLast(step);
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }

        public void Dispose()
        {
            Clear();
        }

        private void Add(Entry entry)
        {
            if (_replaying) return;
            if (_transaction != null)
            {
                _transaction.Add(entry);
                return;
            }
            Push(new List<Entry> { entry });
        }

        private void Push(List<Entry> step)
        {
            _redo.Clear();
            _undo.AddLast(step);
            if (_undo.Count > _limit) _undo.RemoveFirst();
        }

        private void Replay(IEnumerable<Entry> step, bool redo)
        {
            _replaying = true;
            try
            {
                foreach (var entry in step)
                {
                    if (entry.ActionName != null)
                        _callback(entry.ActionName, entry.Args, redo);
                    else
                        entry.Target.GetType().GetProperty(entry.PropertyName).SetValue(entry.Target, redo ? entry.NewValue : entry.OldValue);
                }
            }
            finally
            {
                _replaying = false;
            }
        }
    }
}
