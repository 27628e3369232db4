/*
 * Declares the callbacks a VT parser invokes for each recognised action (printable runes, control
 * bytes, CSI, ESC and OSC sequences, and DCS hook, put and unhook), plus the byte-sized enum of
 * that parser's states.
 */
namespace OsTerm.Terminal.Parsing;

using System;
using System.Text;

/// <summary>Receives the actions the VT parser dispatches.</summary>
public interface IVtParserHandler
{
    void Print(Rune rune);

    void Execute(byte control);

    void CsiDispatch(char final, CsiParams parameters, ReadOnlySpan<char> intermediates);

    void EscDispatch(char final, ReadOnlySpan<char> intermediates);

    /// <summary>
    /// OSC parameters arrive as raw byte slices, so decoding them as text is the handler's job.
    /// </summary>
    void OscDispatch(ReadOnlySpan<ReadOnlyMemory<byte>> parameters);

    void DcsHook(char final, CsiParams parameters, ReadOnlySpan<char> intermediates);

    void DcsPut(ReadOnlySpan<byte> data);

    void DcsUnhook();
}

/// <summary>The states of the VT parser's state machine.</summary>
internal enum ParserState : byte
{
    Ground,
    Escape,
    EscapeIntermediate,
    CsiEntry,
    CsiParam,
    CsiIntermediate,
    CsiIgnore,
    DcsEntry,
    DcsParam,
    DcsIntermediate,
    DcsPassthrough,
    DcsIgnore,
    OscString,
    SosPmApcString,
    Utf8,
}
