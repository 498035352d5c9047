namespace LorroNia.Editor;

/// <summary>
/// The undo and redo stacks around the current value. Pushes that share a merge key, one after
/// another with no Seal, Undo or Redo between them, make one entry: typing "hello" into a text is
/// one undo step, not five.
/// </summary>
public sealed class UndoHistory<T>
{
    private readonly Stack<T> _undo = new();
    private readonly Stack<T> _redo = new();
    private string? _runKey;

    public UndoHistory(T initial) => Current = initial;

    public T Current { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Makes the state current and drops the redo stack. A null key never merges and ends any run;
    /// the first push with a key starts a new entry, and the next ones with it replace that entry.
    /// A run that comes back to the state before it leaves no entry: text placed and then left
    /// empty must not leave an undo step that changes nothing.
    /// </summary>
    public void Push(T state, string? mergeKey)
    {
        if (mergeKey is null || mergeKey != _runKey) _undo.Push(Current);
        _runKey = mergeKey;
        Current = state;
        _redo.Clear();
        if (mergeKey is not null && EqualityComparer<T>.Default.Equals(_undo.Peek(), state))
        {
            _undo.Pop();
            _runKey = null;
        }
    }

    /// <summary>Ends the merge run, so the next push is an entry of its own.</summary>
    public void Seal() => _runKey = null;

    public bool Undo() => Step(_undo, _redo);
    public bool Redo() => Step(_redo, _undo);

    private bool Step(Stack<T> from, Stack<T> to)
    {
        // A jump ends the run too: typing after an undo must not overwrite the restored entry.
        _runKey = null;
        if (!from.TryPop(out var state)) return false;
        to.Push(Current);
        Current = state;
        return true;
    }
}
