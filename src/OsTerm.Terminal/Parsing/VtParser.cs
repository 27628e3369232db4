using System.Text;

namespace OsTerm.Terminal.Parsing;

/// <summary>
/// A byte-at-a-time DEC-style VT state machine: raw bytes in, handler events out.
///
/// Zero steady-state allocation: parameters, intermediates and OSC segments land in preallocated member
/// buffers, and every event hands the handler spans over them (valid only during the call). Input the
/// grammar cannot accept is a documented discard (CAN/SUB aborts, ESC restarts) that first closes a
/// streaming DCS so the handler's Hook/Unhook pairing survives, or an intermediate overflow that drops
/// the sequence at its final byte; nothing throws, the parser never needs Reset after bad input. OSC
/// bytes accumulate up to a 512 KiB cap (past which the sequence is discarded whole) in a buffer
/// doubled on demand. Non-ASCII text decodes UTF-8 (overlongs, surrogates and code points past
/// U+10FFFF substitute U+FFFD); ASCII — printing, controls, the structural sequences — is never
/// transformed.
///
/// A parser holds parsing state: one per PTY stream is the normal topology. Not thread-safe.
/// </summary>
public sealed class VtParser
{
    /// <summary>The parameter budget: 32 parameters per sequence.</summary>
    const int MaxParams = 32;

    /// <summary>
    /// Defensive bound on the raw value stream: a hostile CSI could otherwise grow the value list
    /// without limit inside the 32-parameter cap.
    /// </summary>
    const int MaxParamValues = 96;

    /// <summary>
    /// The saturation value of a parameter run (out-of-range parameters clamp rather than fail),
    /// keeping every CSI parameter a usable count that can never ask the handler for an unbounded
    /// allocation.
    /// </summary>
    const int MaxParamValue = 65535;

    /// <summary>The per-sequence intermediate limit (ECMA-48 tops out at two; four is ample).</summary>
    const int MaxIntermediates = 4;

    /// <summary>The OSC accumulation cap: past it the sequence is discarded whole on terminator.</summary>
    const int MaxOscBytes = 512 * 1024;

    /// <summary>
    /// The OSC parameter cap: past it further ';' bytes stay in the last parameter's payload.
    /// </summary>
    const int MaxOscParams = 32;

    /// <summary>The DCS forwarding chunk granularity (bounded handler calls for unbounded streams).</summary>
    const int DcsChunkBytes = 4096;

    readonly int[] _paramValues = new int[MaxParamValues];
    /// <summary>
    /// One start index per parameter plus a closing entry: parameter i spans
    /// _paramValues[_paramStarts[i].._paramStarts[i + 1]], so 32 parameters need 33 slots.
    /// </summary>
    readonly int[] _paramStarts = new int[MaxParams + 1];
    readonly char[] _intermediates = new char[MaxIntermediates];
    byte[] _oscBuffer = new byte[1024];
    /// <summary>
    /// Index 0 is the first segment's start, each of up to 32 recorded ';' breaks adds one, and
    /// EndOsc writes one closing entry after the last, so at most 34 slots are used.
    /// </summary>
    readonly int[] _oscStarts = new int[MaxOscParams + 2];
    /// <summary>
    /// Holds up to 33 segments: the first plus one per recorded break.
    /// </summary>
    readonly ReadOnlyMemory<byte>[] _oscSegments = new ReadOnlyMemory<byte>[MaxOscParams + 2];
    readonly byte[] _dcsChunk = new byte[DcsChunkBytes];

    ParserState _state = ParserState.Ground;

    int _paramValueCount;     // raw values parsed (the parameters array's length)
    int _paramCount;          // parameters: separators + 1 (an empty sequence has exactly 0)
    bool _paramDigitSeen;     // whether the in-progress raw value has digits
    bool _paramsOverflowed;   // over the parameter budget: further parameters are dropped

    int _intermediateCount;
    bool _intermediatesOverflowed; // over the intermediate budget: this sequence dispatches nothing

    int _oscLength;
    int _oscParamCount;
    bool _oscOverflowed;

    int _dcsLength; // bytes buffered in _dcsChunk awaiting the next DcsPut

    uint _utf8Accumulator;
    int _utf8Remaining;  // continuation bytes outstanding (0 while not mid-sequence)
    int _utf8Expected;   // continuation bytes the lead byte announced (for the range check)

    /// <summary>
    /// Returns to the initial state machine state and clears all accumulated sequence state, as if this
    /// were a newly constructed parser. It will not notify the handler, and is intended to be used after
    /// a parsing failure or user-initiated mode change.
    /// </summary>
    public void Reset()
    {
        // No handler call happens here, so a DCS body open at this point gets no DcsUnhook, and a
        // half-decoded UTF-8 sequence is dropped without a U+FFFD.
        _state = ParserState.Ground;
        ClearSequence();
        _oscLength = 0;
        _oscParamCount = 0;
        _oscOverflowed = false;
        _dcsLength = 0;
        _utf8Remaining = 0;
        _utf8Accumulator = 0;
        _utf8Expected = 0;
    }

    /// <summary>
    /// Streams bytes through the machine, firing handler events for each action. Chunk boundaries
    /// may fall anywhere: state carries across calls.
    /// </summary>
    public void Parse(ReadOnlySpan<byte> input, IVtParserHandler handler)
    {
        // Checked before the loop, so a null handler throws even for empty input.
        ArgumentNullException.ThrowIfNull(handler);

        foreach (byte b in input)
        {
            Step(b, handler);
        }
    }

    /// <summary>
    /// One input byte: a pending UTF-8 decode consumes it first; otherwise the transitions valid
    /// from any state (CAN, SUB, ESC) come before the state's own handling. ASCII bytes are never
    /// consumed by the decoder, keeping printing, controls and the structural escapes byte-identical.
    /// </summary>
    void Step(byte b, IVtParserHandler handler)
    {
        // The decoder sees every byte first, ESC, CAN and SUB included. A non-continuation byte
        // leaves Utf8 there and is stepped again from Ground.
        if (_state == ParserState.Utf8)
        {
            StepUtf8(b, handler);
            return;
        }

        switch (b)
        {
            case 0x18:
            case 0x1A:
                if (_state == ParserState.DcsPassthrough)
                {
                    FlushDcs(handler, unhook: true); // keep the Hook/Unhook pairing
                }

                // Outside passthrough the abort is silent. An open OSC is dropped without
                // dispatch, and its buffer state is reset only when the next OSC starts.
                handler.Execute(b); // CAN and SUB are executed, then the sequence aborts
                _state = ParserState.Ground;
                return;

            case 0x1B: // ESC always (re)starts an escape sequence
                if (_state == ParserState.DcsPassthrough)
                {
                    FlushDcs(handler, unhook: true);
                }
                else if (_state == ParserState.OscString)
                {
                    // The '\' that completes ST then arrives in Escape and goes out through
                    // EscDispatch as an ordinary final.
                    EndOsc(handler); // ESC (the start of ST) terminates the OSC as BEL does
                }

                _state = ParserState.Escape;
                // Parameters and intermediates of any interrupted sequence are dropped here, not
                // at the next entry.
                ClearSequence();
                return;
        }

        switch (_state)
        {
            case ParserState.Ground:
                StepGround(b, handler);
                break;
            case ParserState.Escape:
                StepEscape(b, handler);
                break;
            case ParserState.EscapeIntermediate:
                StepEscapeIntermediate(b, handler);
                break;
            case ParserState.CsiEntry:
                StepCsiEntry(b, handler);
                break;
            case ParserState.CsiParam:
                StepCsiParam(b, handler);
                break;
            case ParserState.CsiIntermediate:
                StepCsiIntermediate(b, handler);
                break;
            case ParserState.CsiIgnore:
                StepCsiIgnore(b, handler);
                break;
            case ParserState.DcsEntry:
                StepDcsEntry(b, handler);
                break;
            case ParserState.DcsParam:
                StepDcsParam(b, handler);
                break;
            case ParserState.DcsIntermediate:
                StepDcsIntermediate(b, handler);
                break;
            case ParserState.DcsPassthrough:
                StepDcsPassthrough(b, handler);
                break;
            case ParserState.OscString:
                StepOscString(b, handler);
                break;
            case ParserState.DcsIgnore:
            case ParserState.SosPmApcString:
                // BEL does not end these strings. Only ESC, CAN or SUB, intercepted in Step, leave
                // them.
                break; // ignore string: byte consumed, terminator (checked above) ends it
        }
    }

    /// <summary>
    /// Ground: printing bytes (0x20..0x7E) print, C0 controls execute, and DEL is a documented
    /// discard. Eight-bit bytes go to the UTF-8 decoder: leads (0xC2–0xF4) decode into a code point
    /// and surface as one Print per scalar; every other eight-bit byte prints U+FFFD.
    /// </summary>
    void StepGround(byte b, IVtParserHandler handler)
    {
        if (b is >= 0x20 and <= 0x7E)
        {
            handler.Print(new Rune(b));
        }
        else if (b is < 0x20 and not 0x18 and not 0x1A and not 0x1B)
        {
            handler.Execute(b);
        }
        else if (b != 0x7F)
        {
            // Only 0x80–0xFF reaches here, because C0 controls and DEL are handled above.
            BeginUtf8(b, handler);
        }
    }

    /// <summary>
    /// A UTF-8 sequence's lead byte: opens a Utf8 decode when it announces one (C2–DF), two
    /// (E0–EF) or three (F0–F4, the U+10FFFF ceiling) continuation bytes; a bare continuation byte or
    /// an invalid lead (C0, C1, F5–FF) substitutes U+FFFD directly, staying in Ground.
    /// </summary>
    void BeginUtf8(byte b, IVtParserHandler handler)
    {
        // C0 and C1 leads can only encode U+0000–U+007F (overlong), and F5–FF would start code
        // points past U+10FFFF, so both fall to the substitution below.
        if (b is >= 0xC2 and <= 0xDF)
        {
            // The lead keeps only its payload bits. For example, C3 A9 gives 0x03, then (0x03 <<
            // 6) | 0x29 = 0xE9.
            _utf8Accumulator = (uint)(b & 0x1F);
            _utf8Expected = 1;
        }
        else if (b is >= 0xE0 and <= 0xEF)
        {
            _utf8Accumulator = (uint)(b & 0x0F);
            _utf8Expected = 2;
        }
        else if (b is >= 0xF0 and <= 0xF4)
        {
            _utf8Accumulator = (uint)(b & 0x07);
            _utf8Expected = 3;
        }
        else
        {
            handler.Print(Rune.ReplacementChar);
            return;
        }

        // _utf8Expected stays fixed while _utf8Remaining counts down, so the range check still
        // knows the sequence length.
        _utf8Remaining = _utf8Expected;
        _state = ParserState.Utf8;
    }

    /// <summary>
    /// A continuation byte mid-decode: non-continuation bytes substitute U+FFFD and step through on
    /// the caller's behalf (the byte might itself open a sequence or execute a control); the state
    /// returns to Ground before anything might print, so Print re-entrancy during Step sees Ground.
    /// </summary>
    void StepUtf8(byte b, IVtParserHandler handler)
    {
        if ((b & 0xC0) != 0x80)
        {
            // State returns to Ground before Print and the re-step. The re-stepped byte is not a
            // continuation, so it cannot come back through this branch and the recursion stays one
            // level deep.
            _utf8Remaining = 0;
            _state = ParserState.Ground;
            handler.Print(Rune.ReplacementChar);
            Step(b, handler); // the offending byte: a lead, an escape, a control, or another discard
            return;
        }

        _utf8Accumulator = (_utf8Accumulator << 6) | (uint)(b & 0x3F);
        if (--_utf8Remaining > 0)
        {
            return;
        }

        _state = ParserState.Ground;
        uint cp = _utf8Accumulator;
        // The per-length minimum rejects overlongs: E0 80 80 decodes to 0, below 0x800. ED A0 80
        // gives 0xD800 and F4 90 80 80 gives 0x110000. Each case prints a single U+FFFD for the
        // whole sequence.
        uint minimum = _utf8Expected switch { 1 => 0x80, 2 => 0x800, _ => 0x10000 };
        handler.Print(cp < minimum || cp > 0x10FFFF || cp is >= 0xD800 and <= 0xDFFF
            ? Rune.ReplacementChar // overlong encodings, the post-base ceiling, surrogates
            : new Rune(cp));
    }

    /// <summary>
    /// Escape: the immediate-dispatch finals, CSI/OSC entry, DCS entry, and the string-type entries
    /// recognised only to transition into their ignore strings (SOS/PM/APC).
    /// </summary>
    void StepEscape(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            // C0 controls inside an escape execute without leaving the sequence.
            case <= 0x1F:
                handler.Execute(b);
                return;

            case <= 0x2F:
                Collect(b);
                _state = ParserState.EscapeIntermediate;
                return;

            case 0x50: // P — DCS entry
                ClearSequence();
                _state = ParserState.DcsEntry;
                return;

            case 0x58: // X — SOS
            case 0x5E: // ^ — PM
            case 0x5F: // _ — APC
                _state = ParserState.SosPmApcString;
                return;

            case 0x5B: // [ — CSI entry
                ClearSequence();
                _state = ParserState.CsiEntry;
                return;

            case 0x5D: // ] — OSC entry
                BeginOsc();
                _state = ParserState.OscString;
                return;

            case 0x7F:
                return; // DEL in Escape entry is a documented discard (no sequence state change)

            default:
                // The immediate finals: every other byte. A sequence whose intermediates overflowed
                // dispatches nothing.
                _state = ParserState.Ground;
                if (!_intermediatesOverflowed)
                {
                    handler.EscDispatch((char)b, Intermediates);
                }

                return;
        }
    }

    void StepEscapeIntermediate(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                handler.Execute(b);
                return;
            case <= 0x2F:
                Collect(b);
                return;
            case 0x7F:
                return; // DEL ignored (no-op)
            default:
                _state = ParserState.Ground;
                if (!_intermediatesOverflowed)
                {
                    handler.EscDispatch((char)b, Intermediates);
                }

                return;
        }
    }

    void StepCsiEntry(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                handler.Execute(b);
                return;

            case <= 0x2F: // intermediates — no parameters in this sequence
                Collect(b);
                _state = ParserState.CsiIntermediate;
                return;

            // The first parameter byte is re-stepped through CsiParam so digits and separators
            // take one path. A leading ';' yields an empty first parameter.
            case <= 0x39: // parameter digits
            case <= 0x3B: // ':' and ';'
                _state = ParserState.CsiParam;
                StepCsiParam(b, handler);
                return;

            // A private marker is stored as an intermediate. For example, CSI ? 25 h dispatches
            // final 'h' with intermediates "?", and the marker counts toward the four-intermediate
            // limit.
            case <= 0x3F: // private markers <=>? collect into the intermediates
                Collect(b);
                _state = ParserState.CsiParam;
                return;

            case 0x7F:
                return; // DEL in CSI entry is a documented discard (no sequence state change)

            default: // a final, with no parameters at all
                DispatchCsi((char)b, handler);
                return;
        }
    }

    void StepCsiParam(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                handler.Execute(b);
                return;

            case <= 0x2F:
                Collect(b);
                _state = ParserState.CsiIntermediate;
                return;

            case <= 0x39: // '0'–'9'
                PushDigit(b - 0x30);
                return;

            case 0x3A: // ':' — sub-parameter separator
                EndParamValue();
                return;

            case 0x3B: // ';'
                EndParamValue();
                EndParamGroup();
                return;

            case <= 0x3F: // '<' '=' '>' '?' after parameters: malformed, abort to the final
                _state = ParserState.CsiIgnore;
                return;

            case 0x7F:
                return; // DEL in CSI param is a documented discard (no sequence state change)

            default:
                DispatchCsi((char)b, handler);
                return;
        }
    }

    void StepCsiIntermediate(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                handler.Execute(b);
                return;

            case <= 0x2F:
                Collect(b);
                return;

            case <= 0x3F: // a parameter after an intermediate: malformed, abort to the terminator
                _state = ParserState.CsiIgnore;
                return;

            case 0x7F:
                return; // DEL in CSI intermediate is a documented discard (no sequence state change)

            default:
                DispatchCsi((char)b, handler);
                return;
        }
    }

    // Documented discard: every body byte is consumed; the sequence is discarded whole at its
    // final byte (0x40–0x7E). Controls still execute.
    void StepCsiIgnore(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                handler.Execute(b);
                return;

            case <= 0x3F:
                return; // discarded: intermediates and late parameters alike

            case <= 0x7E:
                _state = ParserState.Ground;
                return;

            default:
                return; // DEL and the eight-bit range are discarded
        }
    }

    /// <summary>
    /// Dispatch-or-drop: a sequence whose intermediates overflowed dispatches nothing; everything
    /// else hands its params, intermediates and final out on buffers valid only during the call.
    /// </summary>
    void DispatchCsi(char final, IVtParserHandler handler)
    {
        _state = ParserState.Ground;

        if (!_intermediatesOverflowed)
        {
            // Parameters are closed only for a sequence that dispatches. An overflowed one is left
            // for the next ClearSequence.
            FinishParams();
            handler.CsiDispatch(final, BuildParams(), Intermediates);
        }
    }

    void StepDcsEntry(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                return; // controls are discarded in DCS entry

            case <= 0x2F:
                Collect(b);
                _state = ParserState.DcsIntermediate;
                return;

            case <= 0x39:
            case <= 0x3B:
                _state = ParserState.DcsParam;
                StepDcsParam(b, handler);
                return;

            case <= 0x3F: // '<' '=' '>' '?'
                Collect(b);
                _state = ParserState.DcsParam;
                return;

            case <= 0x7E: // the body's single-byte command final
                HookDcs((char)b, handler);
                return;

            default:
                return; // DEL and the eight-bit range are undefined: discarded
        }
    }

    void StepDcsParam(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case <= 0x1F:
                return; // controls are discarded in DCS param

            case <= 0x2F:
                Collect(b);
                _state = ParserState.DcsIntermediate;
                return;

            case <= 0x39: // '0'–'9'
                PushDigit(b - 0x30);
                return;

            case 0x3A: // ':' — sub-parameter separator
                EndParamValue();
                return;

            case 0x3B: // ';'
                EndParamValue();
                EndParamGroup();
                return;

            case <= 0x3F: // a private marker after a parameter: malformed
                _state = ParserState.DcsIgnore;
                return;

            case <= 0x7E:
                HookDcs((char)b, handler);
                return;

            default:
                return; // DEL and the eight-bit range are undefined: discarded
        }
    }

    void StepDcsIntermediate(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case < 0x20:
                return; // controls are discarded in DCS intermediate

            case <= 0x2F:
                Collect(b);
                return;

            case <= 0x3F: // a parameter byte after an intermediate: malformed
                _state = ParserState.DcsIgnore;
                return;

            case <= 0x7E:
                HookDcs((char)b, handler);
                return;

            default:
                return; // DEL and the eight-bit range are undefined: discarded
        }
    }

    /// <summary>
    /// Opens a streaming DCS body whose data the passthrough state forwards in bounded chunks; an
    /// overflowed collect drops the body into the ignore state (its terminator disposes of the rest).
    /// </summary>
    void HookDcs(char final, IVtParserHandler handler)
    {
        if (_intermediatesOverflowed)
        {
            _state = ParserState.DcsIgnore;
            return;
        }

        FinishParams();
        // DcsHook precedes every DcsPut of this body. The parameter and intermediate spans it
        // receives alias member buffers that the next sequence rewrites.
        handler.DcsHook(final, BuildParams(), Intermediates);
        _dcsLength = 0;
        _state = ParserState.DcsPassthrough;
    }

    void StepDcsPassthrough(byte b, IVtParserHandler handler)
    {
        if (b == 0x7F)
        {
            return; // DEL is ignored in passthrough — not forwarded to the handler
        }

        // Flushing exactly at DcsChunkBytes keeps _dcsLength below the buffer length before every
        // write. BEL does not end a DCS and is forwarded here as data.
        _dcsChunk[_dcsLength++] = b; // every other byte, controls and the eight-bit range included
        if (_dcsLength == DcsChunkBytes)
        {
            FlushDcs(handler, unhook: false);
        }
    }

    /// <summary>
    /// Forwards the buffered chunk (at most one event) and, for abort/terminator paths, Unhook.
    /// Unhook always follows a Hook, and the stream's terminator and every abort all funnel here
    /// exactly once per open Hook.
    /// </summary>
    void FlushDcs(IVtParserHandler handler, bool unhook)
    {
        // An empty chunk makes no DcsPut call, so a body ending on a 4096-byte boundary sees
        // DcsUnhook straight after its last full chunk.
        if (_dcsLength > 0)
        {
            handler.DcsPut(_dcsChunk.AsSpan(0, _dcsLength));
            _dcsLength = 0;
        }

        if (unhook)
        {
            handler.DcsUnhook();
        }
    }

    void BeginOsc()
    {
        _oscLength = 0;
        _oscParamCount = 0;
        _oscOverflowed = false;
        _oscStarts[0] = 0;
    }

    /// <summary>
    /// The OSC string state: BEL terminates (the ESC-backslash ST lands back in escape through the
    /// 0x1B transition in Step, which dispatches the buffered OSC), C0 controls are ignored in place,
    /// and ';' records a parameter break.
    /// </summary>
    void StepOscString(byte b, IVtParserHandler handler)
    {
        switch (b)
        {
            case 0x07:
                EndOsc(handler);
                _state = ParserState.Ground;
                return;

            case < 0x20: // CAN/SUB/ESC are intercepted by Step; the other C0 controls
                return; // are ignored in place

            // Once 32 breaks are recorded the guard fails and ';' falls to default, stored as
            // payload of the last segment.
            case 0x3B when _oscParamCount < MaxOscParams:
                _oscStarts[++_oscParamCount] = _oscLength;
                return;

            default:
                // A payload of exactly 512 KiB is kept; the next byte that would be stored latches
                // overflow. Bytes 0x7F–0xFF are stored raw, not UTF-8 decoded.
                if (_oscLength == MaxOscBytes)
                {
                    _oscOverflowed = true; // latches here; the terminator discards the whole payload
                }
                else if (!_oscOverflowed)
                {
                    if (_oscLength == _oscBuffer.Length)
                    {
                        // Doubling from 1024 reaches the cap exactly after nine growths (1024 · 2⁹
                        // = 512 KiB). Math.Min keeps any resize from exceeding it.
                        Array.Resize(ref _oscBuffer, Math.Min(_oscBuffer.Length * 2, MaxOscBytes));
                    }

                    _oscBuffer[_oscLength++] = b;
                }

                return;
        }
    }

    /// <summary>
    /// Dispatches the collected OSC segments then resets for the next string — a discarded payload
    /// dispatches nothing and simply resets.
    /// </summary>
    void EndOsc(IVtParserHandler handler)
    {
        if (!_oscOverflowed)
        {
            // This is the closing entry for the last segment. For example, "0;title" gives starts
            // [0, 1, 6] and segments "0" and "title"; an empty OSC dispatches one empty segment.
            _oscStarts[_oscParamCount + 1] = _oscLength;
            for (int i = 0; i <= _oscParamCount; i++)
            {
                // Segments alias _oscBuffer, so their bytes are overwritten by the next OSC
                // string, and a handler that keeps them must copy.
                _oscSegments[i] = _oscBuffer.AsMemory(_oscStarts[i], _oscStarts[i + 1] - _oscStarts[i]);
            }

            handler.OscDispatch(_oscSegments.AsSpan(0, _oscParamCount + 1));
        }

        BeginOsc();
    }

    /// <summary>
    /// Resets the per-sequence accumulators (ESC and the sequence entries; OSC buffers are handled
    /// separately because their contents must survive into dispatch).
    /// </summary>
    void ClearSequence()
    {
        _paramValueCount = 0;
        _paramCount = 0;
        _paramStarts[0] = 0;
        _paramDigitSeen = false;
        _paramsOverflowed = false;

        _intermediateCount = 0;
        _intermediatesOverflowed = false;
    }

    void Collect(byte b)
    {
        if (_intermediateCount == MaxIntermediates)
        {
            _intermediatesOverflowed = true;
            return;
        }

        _intermediates[_intermediateCount++] = (char)b;
    }

    void PushDigit(int digit)
    {
        if (_paramsOverflowed)
        {
            return; // past the budget: extra digits are dropped
        }

        // Saturating keeps every parameter a usable large count that can never drive the handler
        // into an unbounded allocation.
        if (!_paramDigitSeen)
        {
            if (_paramValueCount == MaxParamValues)
            {
                _paramsOverflowed = true;
                return;
            }

            // A value slot is initialised only on its first digit, so a value with no digits is
            // left for EndParamValue to mark -1.
            _paramValues[_paramValueCount] = 0;
            _paramDigitSeen = true;
        }

        int value = _paramValues[_paramValueCount] * 10 + digit;
        // Saturation clamps 99999 to 65535. Since a stored value never exceeds 65535, value * 10 +
        // 9 cannot overflow int.
        _paramValues[_paramValueCount] = value > MaxParamValue ? MaxParamValue : value;
    }

    /// <summary>
    /// Closes the in-progress raw value: a value with no digits (an empty value between separators)
    /// is the -1 marker that handlers substitute with the parameter default.
    /// </summary>
    void EndParamValue()
    {
        if (_paramsOverflowed)
        {
            return;
        }

        // The latch drops every later value and group boundary of this sequence, including the
        // closing ones FinishParams would add.
        if (_paramValueCount == MaxParamValues)
        {
            _paramsOverflowed = true;
            return;
        }

        if (!_paramDigitSeen)
        {
            _paramValues[_paramValueCount] = CsiParams.Omitted;
        }

        _paramValueCount++;
        _paramDigitSeen = false;
    }

    /// <summary>
    /// Closes the in-progress parameter. Every ';' terminator in the sequence refers to a parameter,
    /// even when both of its sides are empty, so the count is unconditional.
    /// </summary>
    void EndParamGroup()
    {
        if (_paramsOverflowed)
        {
            return;
        }

        // _paramCount counts closed parameters, so a 33rd closure is refused while the 32 already
        // recorded still dispatch.
        if (_paramCount == MaxParams)
        {
            _paramsOverflowed = true;
            return;
        }

        _paramStarts[++_paramCount] = _paramValueCount;
    }

    /// <summary>
    /// A sequence with no separator still holds its digits as one parameter; only the totally empty
    /// sequence has no parameters. Any non-empty sequence closes its last open parameter here.
    /// </summary>
    void FinishParams()
    {
        // Only a sequence with no digit and no separator skips closing. CSI m has zero parameters,
        // while CSI ; m closes two empty (-1) parameters.
        if (_paramValueCount == 0 && !_paramDigitSeen && _paramCount == 0)
        {
            return;
        }

        EndParamValue();
        EndParamGroup();
    }

    CsiParams BuildParams()
    {
        // For CSI 38:2::255;4 m the values are [38, 2, -1, 255, 4] and the starts [0, 4, 5]: two
        // parameters, the first with four sub-values. Both spans alias member arrays that the next
        // sequence overwrites.
        return new CsiParams(_paramValues.AsSpan(0, _paramValueCount), _paramStarts.AsSpan(0, _paramCount + 1));
    }

    ReadOnlySpan<char> Intermediates => _intermediates.AsSpan(0, _intermediateCount);
}
