// Stand-in for AvalonEdit (not served): the text document model with lines, anchors and segments.
namespace ICSharpCode.AvalonEdit.Document;

using System.Collections;
using System.Text;

/// <summary>A range of text given by offset and length.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>Line and column, both counted from 1.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>A point in the edit history of one document.</summary>
public interface ITextSourceVersion
{
    bool BelongsToSameDocumentAs(ITextSourceVersion other);
    /// <summary>Negative when this version is older than <paramref name="other"/>, zero when equal.</summary>
    int CompareAge(ITextSourceVersion other);
}

internal sealed record DocumentVersion(TextDocument Document, int Number) : ITextSourceVersion
{
    public bool BelongsToSameDocumentAs(ITextSourceVersion other) => other is DocumentVersion v && v.Document == Document;
    public int CompareAge(ITextSourceVersion other)
        => BelongsToSameDocumentAs(other) ? Number.CompareTo(((DocumentVersion)other).Number) : throw new ArgumentException("Other document.", nameof(other));
}

public enum AnchorMovementType { Default, BeforeInsertion, AfterInsertion }

/// <summary>An offset that follows the text around it as the document changes.</summary>
public sealed class TextAnchor
{
    private readonly TextDocument _doc;
    internal TextAnchor(TextDocument doc, int offset) { _doc = doc; Offset = offset; }
    public int Offset { get; internal set; }
    public bool IsDeleted { get; internal set; }
    public bool SurviveDeletion { get; set; }
    public AnchorMovementType MovementType { get; set; }
    public int Line => _doc.GetLineByOffset(Offset).LineNumber;
    public int Column => Offset - _doc.GetLineByOffset(Offset).Offset + 1;
    public TextLocation Location => _doc.GetLocation(Offset);
}

public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int number, int offset, int length, int delimiter, DocumentLine? previous)
    {
        LineNumber = number; Offset = offset; Length = length; DelimiterLength = delimiter; PreviousLine = previous;
        if (previous != null) previous.NextLine = this;
    }
    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
    public int DelimiterLength { get; }
    public int TotalLength => Length + DelimiterLength;
    public DocumentLine? PreviousLine { get; }
    public DocumentLine? NextLine { get; private set; }
}

public class DocumentChangeEventArgs(int offset, string removedText, string insertedText) : EventArgs
{
    public int Offset { get; } = offset;
    public string RemovedText { get; } = removedText;
    public string InsertedText { get; } = insertedText;
    public int RemovalLength => RemovedText.Length;
    public int InsertionLength => InsertedText.Length;

    /// <summary>Where an offset lands after this change.</summary>
    public int GetNewOffset(int offset, AnchorMovementType movement = AnchorMovementType.Default)
    {
        if (offset < Offset) return offset;
        if (offset > Offset + RemovalLength) return offset + InsertionLength - RemovalLength;
        if (offset == Offset && RemovalLength == 0)
            return movement == AnchorMovementType.AfterInsertion ? offset + InsertionLength : offset;
        return movement == AnchorMovementType.AfterInsertion || offset == Offset + RemovalLength && offset != Offset
            ? Offset + InsertionLength : Offset;
    }
}

/// <summary>The editor's text: a string buffer with its line table, anchors and change events.</summary>
public sealed class TextDocument
{
    private readonly StringBuilder _text = new();
    private readonly List<WeakReference<TextAnchor>> _anchors = [];
    private List<DocumentLine>? _lines;

    public TextDocument() { }
    public TextDocument(string text) => _text.Append(text);

    public event EventHandler<DocumentChangeEventArgs>? Changing;
    public event EventHandler<DocumentChangeEventArgs>? Changed;
    public event EventHandler? TextChanged;
    public event EventHandler? UpdateStarted;
    public event EventHandler? UpdateFinished;

    public string Text { get => _text.ToString(); set => Replace(0, TextLength, value ?? ""); }
    public int TextLength => _text.Length;
    public int LineCount => Lines.Count;
    private int _edits;
    private int _updates;
    /// <summary>The current point in the edit history, so cached views of the text know when to rebuild.</summary>
    public ITextSourceVersion Version => new DocumentVersion(this, _edits);

    /// <summary>Groups the edits made until disposal into one update (one undo step in the editor).</summary>
    public IDisposable RunUpdate()
    {
        if (_updates++ == 0) UpdateStarted?.Invoke(this, EventArgs.Empty);
        return new UpdateScope(this);
    }

    private sealed class UpdateScope(TextDocument doc) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            if (--doc._updates == 0) doc.UpdateFinished?.Invoke(doc, EventArgs.Empty);
        }
    }

    public IReadOnlyList<DocumentLine> Lines => _lines ??= BuildLines();

    public char GetCharAt(int offset) => _text[offset];
    public string GetText(int offset, int length) => _text.ToString(offset, length);
    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public void Insert(int offset, string text) => Replace(offset, 0, text);
    public void Remove(int offset, int length) => Replace(offset, length, "");
    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    public void Replace(int offset, int length, string text)
    {
        if (offset < 0 || length < 0 || offset + length > TextLength) throw new ArgumentOutOfRangeException(nameof(offset));
        text ??= "";
        var e = new DocumentChangeEventArgs(offset, GetText(offset, length), text);
        Changing?.Invoke(this, e);
        _text.Remove(offset, length).Insert(offset, text);
        _lines = null;
        _edits++;
        _anchors.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var w in _anchors)
        {
            if (!w.TryGetTarget(out var a) || a.IsDeleted) continue;
            if (length > 0 && a.Offset > offset && a.Offset < offset + length && !a.SurviveDeletion) a.IsDeleted = true;
            else a.Offset = e.GetNewOffset(a.Offset, a.MovementType);
        }
        Changed?.Invoke(this, e);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public TextAnchor CreateAnchor(int offset)
    {
        var a = new TextAnchor(this, offset);
        _anchors.Add(new WeakReference<TextAnchor>(a));
        return a;
    }

    public DocumentLine GetLineByNumber(int number) => Lines[Math.Clamp(number, 1, Lines.Count) - 1];

    public DocumentLine GetLineByOffset(int offset)
    {
        var lines = Lines;
        int lo = 0, hi = lines.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (lines[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        return lines[lo];
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    public int GetOffset(int line, int column)
    {
        var l = GetLineByNumber(line);
        return l.Offset + Math.Clamp(column - 1, 0, l.Length);
    }

    private List<DocumentLine> BuildLines()
    {
        var list = new List<DocumentLine>();
        int start = 0, i = 0, n = _text.Length;
        DocumentLine? prev = null;
        while (i < n)
        {
            char c = _text[i];
            if (c == '\r' || c == '\n')
            {
                int delim = c == '\r' && i + 1 < n && _text[i + 1] == '\n' ? 2 : 1;
                list.Add(prev = new DocumentLine(list.Count + 1, start, i - start, delim, prev));
                i += delim;
                start = i;
            }
            else i++;
        }
        list.Add(new DocumentLine(list.Count + 1, start, n - start, 0, prev));
        return list;
    }
}

public static class TextUtilities
{
    /// <summary>The line break that the given line (or the one before it) uses.</summary>
    public static string GetNewLineFromDocument(TextDocument document, int lineNumber)
    {
        var line = document.GetLineByNumber(lineNumber);
        if (line.DelimiterLength == 0 && line.PreviousLine is { } p) line = p;
        return line.DelimiterLength == 0 ? Environment.NewLine : document.GetText(line.EndOffset, line.DelimiterLength);
    }
}

/// <summary>A segment whose offsets a <see cref="TextSegmentCollection{T}"/> keeps up to date.</summary>
public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset { get => StartOffset + Length; set => Length = value - StartOffset; }
    int ISegment.Offset => StartOffset;
}

/// <summary>Segments ordered by start offset; with a document they move along with its edits.</summary>
public sealed class TextSegmentCollection<T> : ICollection<T> where T : TextSegment
{
    private readonly List<T> _items = [];

    public TextSegmentCollection() { }
    public TextSegmentCollection(TextDocument document) => document.Changed += (_, e) => Update(e);

    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public T? FirstSegment => _items.Count > 0 ? _items[0] : null;

    public void Add(T item)
    {
        int i = _items.FindIndex(s => s.StartOffset > item.StartOffset);
        _items.Insert(i < 0 ? _items.Count : i, item);
    }

    public bool Remove(T item) => _items.Remove(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public IEnumerable<T> FindOverlappingSegments(int offset, int length)
        => _items.Where(s => s.StartOffset <= offset + length && s.EndOffset >= offset).ToList();

    public IEnumerable<T> FindSegmentsContaining(int offset)
        => _items.Where(s => s.StartOffset <= offset && offset <= s.EndOffset).ToList();

    private void Update(DocumentChangeEventArgs e)
    {
        foreach (var s in _items)
        {
            int start = e.GetNewOffset(s.StartOffset), end = e.GetNewOffset(s.EndOffset);
            s.StartOffset = start;
            s.Length = Math.Max(0, end - start);
        }
    }
}
