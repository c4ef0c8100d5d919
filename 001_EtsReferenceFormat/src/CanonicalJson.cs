/*
 * Builds indented JSON text by hand, tracking a stack of open scopes and a flag for a property
 * name that is still waiting for its value. Name writes a key and sets that flag, so the next
 * value follows directly on the same line. Values in arrays, and names in objects, go through
 * Separator, which adds the comma, newline and two spaces of indent per depth. Write runs the
 * caller's callback on a fresh writer, rejects an unbalanced result, adds the trailing newline and
 * encodes the text as UTF-8 without a byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EtsReference.Format;

/// <summary>
/// Deterministic JSON text: fields in insertion order, with no environment dependency (invariant number
/// formatting, UTF-8 without a byte-order mark, one trailing newline), so the same inputs give the same
/// bytes.
/// </summary>
public sealed class CanonicalJson
{
    private readonly StringBuilder _text = new StringBuilder();
    private readonly Stack<Scope> _scopes = new Stack<Scope>();
    /// <summary>
    /// True between a Name call and the value that completes it; several checks refuse to open,
    /// close or name while it is set.
    /// </summary>
    private bool _pendingName;

    /// <summary>Produces one document from the callback; a scope left open is an error.</summary>
    public static byte[] Write(Action<CanonicalJson> body)
    {
        if (body is null)
        {
            throw new ArgumentNullException(nameof(body));
        }
        var writer = new CanonicalJson();
        body(writer);
        // An open scope or a name with no value makes the document invalid, so no bytes are
        // returned.
        if (writer._scopes.Count != 0 || writer._pendingName)
        {
            throw new InvalidOperationException("Unbalanced JSON document.");
        }
        writer._text.Append('\n');
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        return encoding.GetBytes(writer._text.ToString());
    }

    public void StartObject()
    {
        Open('{', isObject: true);
    }

    public void StartObject(string name)
    {
        Name(name);
        StartObject();
    }

    public void EndObject()
    {
        Close('}', isObject: true);
    }

    public void StartArray()
    {
        Open('[', isObject: false);
    }

    public void StartArray(string name)
    {
        Name(name);
        StartArray();
    }

    public void EndArray()
    {
        Close(']', isObject: false);
    }

    public void Name(string name)
    {
        // Refuses names at the root, inside arrays, and a second name before the first has a
        // value.
        if (_scopes.Count == 0 || !_scopes.Peek().IsObject || _pendingName)
        {
            throw new InvalidOperationException("A property name is only valid inside an object.");
        }
        Separator();
        AppendString(name);
        _text.Append(": ");
        _pendingName = true;
    }

    public void String(string name, string? value)
    {
        Name(name);
        StringValue(value);
    }

    public void Number(string name, long value)
    {
        Name(name);
        NumberValue(value);
    }

    public void Boolean(string name, bool value)
    {
        Name(name);
        BooleanValue(value);
    }

    public void Null(string name)
    {
        Name(name);
        Value("null");
    }

    public void StringValue(string? value)
    {
        // A null string becomes the literal null, not an empty string.
        if (value is null)
        {
            Value("null");
            return;
        }
        BeforeValue();
        AppendString(value);
    }

    public void NumberValue(long value)
    {
        Value(value.ToString(CultureInfo.InvariantCulture));
    }

    public void BooleanValue(bool value)
    {
        Value(value ? "true" : "false");
    }

    /// <summary>Upper-case hex with no separator.</summary>
    public static string Hex(byte[] bytes)
    {
        // A null array gives an empty string rather than an exception.
        if (bytes is null)
        {
            return string.Empty;
        }
        var text = new StringBuilder(bytes.Length * 2);
        foreach (var value in bytes)
        {
            // Each byte becomes two upper-case digits, so bytes 0x0A and 0xFF give "0AFF".
            text.Append(value.ToString("X2", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    private void Open(char token, bool isObject)
    {
        BeforeValue();
        _text.Append(token);
        _scopes.Push(new Scope(isObject));
    }

    private void Close(char token, bool isObject)
    {
        // The closing token must match the kind of the innermost scope, and no name may be left
        // waiting.
        if (_scopes.Count == 0 || _scopes.Peek().IsObject != isObject || _pendingName)
        {
            throw new InvalidOperationException("Unbalanced JSON scope.");
        }
        // An empty scope closes on the same line as "{}" or "[]". Otherwise the closing token goes
        // on a new line, indented at the parent's depth, which is the stack count after the pop.
        if (_scopes.Pop().Count > 0)
        {
            _text.Append('\n');
            Indent(_scopes.Count);
        }
        _text.Append(token);
    }

    private void Value(string literal)
    {
        BeforeValue();
        _text.Append(literal);
    }

    /// <summary>Positions the writer for the next value: after a name, or one element in a list.</summary>
    private void BeforeValue()
    {
        // A value right after a name takes no separator and clears the flag.
        if (_pendingName)
        {
            _pendingName = false;
            return;
        }
        if (_scopes.Count == 0)
        {
            // Only one root value is allowed, so any text already present means a second one is
            // being written.
            if (_text.Length != 0)
            {
                throw new InvalidOperationException("Only one root value is allowed.");
            }
            return;
        }
        if (_scopes.Peek().IsObject)
        {
            throw new InvalidOperationException("A value inside an object needs a property name.");
        }
        Separator();
    }

    private void Separator()
    {
        // Adds a comma before every member except the first, then starts a new line. Inside two
        // open scopes the indent is four spaces.
        var scope = _scopes.Peek();
        if (scope.Count > 0)
        {
            _text.Append(',');
        }
        _text.Append('\n');
        Indent(_scopes.Count);
        scope.Count++;
    }

    private void Indent(int depth)
    {
        _text.Append(' ', depth * 2);
    }

    private void AppendString(string value)
    {
        _text.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"':
                    _text.Append("\\\"");
                    break;
                case '\\':
                    _text.Append("\\\\");
                    break;
                case '\n':
                    _text.Append("\\n");
                    break;
                case '\r':
                    _text.Append("\\r");
                    break;
                case '\t':
                    _text.Append("\\t");
                    break;
                case '\b':
                    _text.Append("\\b");
                    break;
                case '\f':
                    _text.Append("\\f");
                    break;
                default:
                    if (c < 0x20)
                    {
                        _text.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        _text.Append(c);
                    }
                    break;
            }
        }
        _text.Append('"');
    }

    /// <summary>
    /// Count is the number of members written so far; it decides whether a comma is needed and
    /// whether the closing token goes on its own line.
    /// </summary>
    private sealed class Scope
    {
        public Scope(bool isObject)
        {
            IsObject = isObject;
        }

        public bool IsObject { get; }
        public int Count { get; set; }
    }
}
