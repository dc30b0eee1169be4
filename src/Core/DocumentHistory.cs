using System;
using System.Collections.Generic;
using CaldaTra.Native;

namespace CaldaTra;

public enum DocumentHistoryAction { Update, Undo, Redo, Reset }

public class HistoryState<T>
{
    public T DataSpecific { get; set; }
}

public class DocumentHistoryChangedEventArgs<T> : EventArgs
{
    public DocumentHistoryAction Action { get; set; }
    public HistoryState<T> State { get; set; }
}

/// <summary>
/// The states of a document, taken with <see cref="IDocumentWithHistory{T}.GetData"/> after each change. Undo and
/// redo move through them; reset makes the first state current again as a new step, so it can be undone.
/// A change after an undo drops the states that could have been redone.
/// </summary>
public class DocumentHistory<T> : INativeXfaHistory
{
    private readonly IDocumentWithHistory<T> document;
    private readonly List<HistoryState<T>> states = new();
    private int current;

    public event EventHandler<DocumentHistoryChangedEventArgs<T>> DocumentHistoryChanged;

    public DocumentHistory(IDocumentWithHistory<T> document, T initialState)
    {
        this.document = document;
        states.Add(new HistoryState<T> { DataSpecific = initialState });
    }

    public HistoryState<T> CurrentState => states[current];

    public bool CanUndo => current > 0;

    public bool CanRedo => current < states.Count - 1;

    public void OnDocumentChanged() => Push(new HistoryState<T> { DataSpecific = document.GetData() }, DocumentHistoryAction.Update);

    public void Undo()
    {
        if (CanUndo)
            MoveTo(current - 1, DocumentHistoryAction.Undo);
    }

    public void Redo()
    {
        if (CanRedo)
            MoveTo(current + 1, DocumentHistoryAction.Redo);
    }

    public void Reset()
    {
        if (current != 0)
            Push(states[0], DocumentHistoryAction.Reset);
    }

    private void Push(HistoryState<T> state, DocumentHistoryAction action)
    {
        states.RemoveRange(current + 1, states.Count - current - 1);
        states.Add(state);
        MoveTo(states.Count - 1, action);
    }

    private void MoveTo(int index, DocumentHistoryAction action)
    {
        current = index;
        DocumentHistoryChanged?.Invoke(this, new DocumentHistoryChangedEventArgs<T> { Action = action, State = CurrentState });
    }
}
