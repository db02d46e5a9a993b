/*
 * Exposes a .NET regular-expression engine to JavaScript through two exported calls: Identity,
 * which reports readiness only after a one-time self-test of the replacement logic, and Run, which
 * takes a JSON request and reports both results and errors as JSON strings. Run validates the
 * request fields and limits, compiles the pattern with a fixed timeout, and collects match and
 * capture spans as UTF-16 offsets up to the match and row limits. For the replace operation it
 * also rebuilds the subject into a size-capped UTF-8 buffer. Templates are parsed once into
 * ReplacementProgram tokens, and AppendReplacement expands them per match; the self-test compares
 * that expansion with Match.Result.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices.JavaScript;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static partial class RegexBridge
{
    /// <summary>
    /// Requests whose abi field differs are rejected as unsupported-abi, and both Failure and
    /// Success stamp this value into every response.
    /// </summary>
    private const int AbiVersion = 1;
    /// <summary>
    /// Compared with the highest group number rather than the number of groups, so a pattern whose
    /// only group is explicitly numbered (?&lt;1001&gt;x) is also rejected.
    /// </summary>
    private const int MaximumCaptureGroups = 1000;
    /// <summary>
    /// Passed to every Regex built here; a matching call that runs longer raises
    /// RegexMatchTimeoutException, which Run reports as match-timeout.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(9);

    // Runs the parity self-test once, on first use, so a bad native build
    // never reports itself as ready.
    private static readonly Lazy<bool> ReplacementParity =
        new(ReplacementParitySelfTest);

    /// <summary>
    /// Exported to JavaScript. Reading ReplacementParity.Value runs the self-test on the first call
    /// only; later calls reuse the cached result, so a failed test makes every call throw.
    /// </summary>
    [JSExport]
    public static string Identity()
    {
        if (!ReplacementParity.Value)
        {
            throw new InvalidOperationException(
                "The bounded replacement parser failed its native parity self-test.");
        }

        return "dotnet-regex|10.0.10|System.Text.RegularExpressions|utf16|culture-invariant|replacement-parity";
    }

    /// <summary>
    /// Entry point for both operations. Errors raised while handling the request are turned into
    /// Failure JSON by the phase-specific catches or by the two outer catches, so JavaScript gets a
    /// response object with ok set to true or false.
    /// </summary>
    [JSExport]
    public static string Run(string requestJson)
    {
        try
        {
            // Malformed JSON, comments, trailing commas or nesting deeper than 16 levels make
            // Parse throw JsonException, caught at the end as invalid-json. The document is
            // disposed when Run returns.
            using var request = JsonDocument.Parse(requestJson, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16,
            });
            var root = request.RootElement;
            // A missing or non-integer abi throws JsonException and becomes invalid-json rather
            // than unsupported-abi.
            if (RequiredInt(root, "abi") != AbiVersion)
            {
                return Failure("bridge", "unsupported-abi", "Unsupported bridge ABI.");
            }

            // Checked against the allowed names only after RequiredString has enforced the type
            // and the 16-character cap.
            var operation = RequiredString(root, "operation", 16);
            if (operation is not ("execute" or "replace"))
            {
                return Failure("bridge", "invalid-operation", "Unsupported bridge operation.");
            }

            // Length caps count UTF-16 code units, not bytes; an over-long field throws
            // JsonException from RequiredString and becomes invalid-json.
            var pattern = RequiredString(root, "pattern", 65_536);
            var subject = RequiredString(root, "subject", 16_777_216);
            var flags = RequiredString(root, "flags", 32);
            var maximumMatches = RequiredInt(root, "maximumMatches");
            var maximumRows = RequiredInt(root, "maximumCaptureRows");
            // Both ranges are inclusive: 1 to 10,000 matches and 1 to 100,000 capture rows.
            if (maximumMatches is < 1 or > 10000 || maximumRows is < 1 or > 100000)
            {
                return Failure("bridge", "invalid-limit", "Result limits are outside the bridge contract.");
            }

            // For execute the replacement field is never read, so it may be absent or of any type.
            var replacement = operation == "replace"
                ? RequiredString(root, "replacement", 65_536)
                : string.Empty;
            // Execute gets a placeholder of 1 that is never used, since output is only built for
            // replace.
            var maximumOutputBytes = operation == "replace"
                ? RequiredInt(root, "maximumOutputBytes")
                : 1;
            // The upper bound is 64 MiB, that is 67,108,864 bytes.
            if (operation == "replace" &&
                maximumOutputBytes is < 1 or > 64 * 1024 * 1024)
            {
                return Failure("bridge", "invalid-limit",
                    "Output limit is outside the bridge contract.");
            }

            Regex expression;
            try
            {
                // RegexOptionsFor runs inside this try, so an unknown flag letter's
                // ArgumentException is reported as a compile-phase regex-parse-error without a
                // position. CultureInvariant is always added, so the c flag adds nothing further.
                expression = new Regex(
                    pattern,
                    RegexOptionsFor(flags) | RegexOptions.CultureInvariant,
                    MatchTimeout);
            }
            catch (RegexParseException exception)
            {
                // RegexParseException derives from ArgumentException, so this catch must come
                // first to keep the offset, which Failure writes as position.
                return Failure("compile", "regex-parse-error",
                    exception.Message, exception.Offset);
            }
            catch (ArgumentException exception)
            {
                return Failure("compile", "regex-parse-error", exception.Message);
            }

            // GetGroupNumbers includes 0 for the whole match. groupCount is the highest number, so
            // sparse numbering enlarges it: for (?<5>a) the numbers are 0 and 5 and groupCount is
            // 5.
            var groupNumbers = expression.GetGroupNumbers();
            var groupCount = groupNumbers.Length == 0 ? 0 : groupNumbers.Max();
            if (groupCount > MaximumCaptureGroups)
            {
                return Failure("compile", "capture-group-limit",
                    "The pattern exceeds the 1,000 capture-group bridge limit.");
            }

            // Used to skip numbers in 1..groupCount that no group owns, and to decide which
            // numeric template references are real.
            var presentNumbers = groupNumbers.ToHashSet();
            // GetGroupNames also lists unnamed groups under their decimal numbers; names that
            // parse as plain unsigned integers are dropped, as is group 0, leaving true names
            // paired with their numbers and sorted by number.
            var groupNames = expression.GetGroupNames()
                .Select(name => (name, number: expression.GroupNumberFromName(name)))
                .Where(item => item.number > 0 && !int.TryParse(
                    item.name, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                .OrderBy(item => item.number)
                .ToArray();

            ReplacementProgram? compiledReplacement = null;
            if (operation == "replace")
            {
                try
                {
                    // Parse throws ArgumentException when a numeric reference overflows Int32; its
                    // message becomes replacement-error before any matching is done.
                    compiledReplacement = ReplacementProgram.Parse(
                        replacement, expression, presentNumbers);
                }
                catch (ArgumentException exception)
                {
                    return Failure("replacement", "replacement-error",
                        exception.Message);
                }
            }

            // Each kept match is charged max(1, groupCount) rows. With groupCount 3 and
            // maximumCaptureRows 10, three matches use 9 rows and a fourth would need 12, so the
            // loop stops and marks the results truncated.
            var records = new List<MatchRecord>();
            var accountedRows = 0;
            var resultsTruncated = false;
            // Global mode is read from the flag string here; RegexOptionsFor maps g to no option.
            var global = flags.Contains('g');
            try
            {
                for (var match = expression.Match(subject); match.Success; match = match.NextMatch())
                {
                    var rowsForMatch = Math.Max(1, groupCount);
                    // The check runs only once another match has been found, so stopping exactly
                    // at a limit with no further match leaves resultsTruncated false.
                    if (records.Count >= maximumMatches || accountedRows + rowsForMatch > maximumRows)
                    {
                        resultsTruncated = true;
                        break;
                    }

                    // Slot index - 1 holds group index; slots stay null for numbers no group owns
                    // and for groups that did not take part in this match.
                    var captures = new NativeSpan?[groupCount];
                    for (var index = 1; index <= groupCount; index++)
                    {
                        if (!presentNumbers.Contains(index))
                        {
                            continue;
                        }
                        var group = match.Groups[index];
                        if (group.Success)
                        {
                            // Spans are [start, end) in UTF-16 code units of the subject.
                            captures[index - 1] = new NativeSpan(group.Index, group.Index + group.Length);
                        }
                    }

                    // The Match is kept so the replace step can expand group references against it
                    // later.
                    records.Add(new MatchRecord(
                        new NativeSpan(match.Index, match.Index + match.Length),
                        captures,
                        match));
                    accountedRows += rowsForMatch;

                    // Without the g flag only the first match is recorded, and replace rewrites
                    // only that one.
                    if (!global)
                    {
                        break;
                    }
                }
            }
            catch (RegexMatchTimeoutException timeout)
            {
                // Records gathered before the timeout are discarded; only this failure is
                // returned.
                return Failure("match", "match-timeout", timeout.Message);
            }

            BoundedUtf8Output? output = null;
            if (operation == "replace")
            {
                // When results were truncated, only recorded matches are rewritten and the text
                // after the last one is copied unchanged.
                output = new BoundedUtf8Output(maximumOutputBytes);
                var cursor = 0;
                try
                {
                    // With the 'r' flag, matches arrive from right to left. Sorting by start, and an
                    // empty match before a longer one at the same start, lets the cursor only move
                    // forward, so each gap of subject text is copied exactly once.
                    foreach (var record in records.OrderBy(record => record.Span.Start)
                        .ThenBy(record => record.Span.End))
                    {
                        // Copies the untouched subject text between the previous match end and
                        // this match start.
                        output.Append(subject.AsSpan(cursor, record.Span.Start - cursor));
                        AppendReplacement(
                            output,
                            subject,
                            record.Match,
                            compiledReplacement!);
                        cursor = record.Span.End;
                    }

                    // Copies whatever follows the last match; with no matches the whole subject is
                    // copied.
                    output.Append(subject.AsSpan(cursor));
                }
                catch (ArgumentException exception)
                {
                    return Failure("replacement", "replacement-error",
                        exception.Message);
                }
            }

            // Matches are written in the order they were found, which is right to left with the r
            // flag; only the replacement step sorts them.
            return Success(groupCount, groupNames, records, resultsTruncated, output);
        }
        catch (JsonException exception)
        {
            return Failure("bridge", "invalid-json", exception.Message);
        }
        catch (Exception exception)
        {
            return Failure("bridge", "bridge-error", exception.Message);
        }
    }

    /// <summary>
    /// ORs one option per flag character, so repeats are harmless and an empty string gives
    /// RegexOptions.None. g maps to None because global matching is handled by Run's loop; any
    /// unlisted letter throws.
    /// </summary>
    private static RegexOptions RegexOptionsFor(string flags)
    {
        var options = RegexOptions.None;
        foreach (var flag in flags)
        {
            options |= flag switch
            {
                'g' => RegexOptions.None,
                'i' => RegexOptions.IgnoreCase,
                'm' => RegexOptions.Multiline,
                's' => RegexOptions.Singleline,
                'n' => RegexOptions.ExplicitCapture,
                'x' => RegexOptions.IgnorePatternWhitespace,
                'r' => RegexOptions.RightToLeft,
                'c' => RegexOptions.CultureInvariant,
                'b' => RegexOptions.NonBacktracking,
                _ => throw new ArgumentException($"Unsupported .NET flag: {flag}."),
            };
        }

        return options;
    }

    /// <summary>
    /// Rejects a missing property or any non-string kind, including JSON null, so GetString cannot
    /// return null here.
    /// </summary>
    private static string RequiredString(JsonElement root, string name, int maximumLength)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new JsonException(name + " must be a string.");
        }

        var result = value.GetString()!;
        if (result.Length > maximumLength)
        {
            throw new JsonException(name + " exceeds its bounded contract.");
        }

        return result;
    }

    private static int RequiredInt(JsonElement root, string name)
    {
        // A value that is not a number, and one that TryGetInt32 rejects (fractions and values
        // outside the Int32 range), become invalid-json failures.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var result))
        {
            throw new JsonException(name + " must be a 32-bit integer.");
        }

        return result;
    }

    /// <summary>
    /// Builds the error response: abi, ok false, phase, code, the message cut to its first 1,024
    /// UTF-16 units, and position only when one was given and is not negative.
    /// </summary>
    private static string Failure(
        string phase,
        string code,
        string message,
        int? position = null)
    {
        using var buffer = new MemoryStream();
        // The writer sits in its own using block so disposing it flushes all JSON into the stream
        // before ToArray reads it.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("abi", AbiVersion);
            writer.WriteBoolean("ok", false);
            writer.WriteString("phase", phase);
            writer.WriteString("code", code);
            writer.WriteString("message", message.Length <= 1024 ? message : message[..1024]);
            if (position is >= 0)
            {
                writer.WriteNumber("position", position.Value);
            }
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Writes the success response. groupNames become [number, name] pairs; each match becomes an
    /// object with a span [start, end] and a captures array of groupCount entries, each a [start,
    /// end] pair or null. The output fields appear only for replace.
    /// </summary>
    private static string Success(
        int groupCount,
        IEnumerable<(string Name, int Number)> groupNames,
        IEnumerable<MatchRecord> records,
        bool resultsTruncated,
        BoundedUtf8Output? output)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("abi", AbiVersion);
            writer.WriteBoolean("ok", true);
            writer.WriteNumber("groupCount", groupCount);
            writer.WriteStartArray("groupNames");
            foreach (var (name, number) in groupNames)
            {
                writer.WriteStartArray();
                writer.WriteNumberValue(number);
                writer.WriteStringValue(name);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("matches");
            foreach (var record in records)
            {
                writer.WriteStartObject();
                WriteSpan(writer, "span", record.Span);
                writer.WriteStartArray("captures");
                foreach (var capture in record.Captures)
                {
                    if (capture is { } value)
                    {
                        WriteSpan(writer, null, value);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteBoolean("resultsTruncated", resultsTruncated);
            if (output is not null)
            {
                // The UTF-8 bytes are sent as Base64, together with their count and whether Append
                // stopped at the cap.
                writer.WriteBase64String("outputBase64", output.Bytes);
                writer.WriteNumber("outputBytes", output.ByteCount);
                writer.WriteBoolean("outputTruncated", output.Truncated);
            }
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// A null property name writes an unnamed array, used for elements inside the captures array.
    /// </summary>
    private static void WriteSpan(Utf8JsonWriter writer, string? propertyName, NativeSpan span)
    {
        if (propertyName is null)
        {
            writer.WriteStartArray();
        }
        else
        {
            writer.WriteStartArray(propertyName);
        }

        writer.WriteNumberValue(span.Start);
        writer.WriteNumberValue(span.End);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Expands one parsed template for one match into output. Each Append is bounded by the
    /// output's byte cap, and once it is truncated the remaining appends do nothing, so output
    /// stays a prefix of the full result.
    /// </summary>
    private static void AppendReplacement(
        BoundedUtf8Output output,
        string subject,
        Match match,
        ReplacementProgram replacement)
    {
        foreach (var token in replacement.Tokens)
        {
            switch (token.Kind)
            {
                // Literal tokens point back into the template by start and length rather than
                // holding their own strings.
                case ReplacementTokenKind.Literal:
                    output.Append(replacement.Template.AsSpan(
                        token.Start, token.Length));
                    break;
                case ReplacementTokenKind.Group:
                    // $& is stored as group 0, the whole match. A group that did not take part in
                    // this match adds nothing.
                    var group = match.Groups[token.GroupNumber];
                    if (group.Success)
                    {
                        output.Append(subject.AsSpan(group.Index, group.Length));
                    }
                    break;
                // $` is the subject before the match and $' the subject after it.
                case ReplacementTokenKind.LeftPortion:
                    output.Append(subject.AsSpan(0, match.Index));
                    break;
                case ReplacementTokenKind.RightPortion:
                    output.Append(subject.AsSpan(match.Index + match.Length));
                    break;
                // The group is fixed at parse time from the last entry of GetGroupNumbers, so it
                // does not depend on which groups took part; for a pattern with no groups it is 0,
                // the whole match.
                case ReplacementTokenKind.LastGroup:
                    var last = match.Groups[replacement.LastGroupNumber];
                    if (last.Success)
                    {
                        output.Append(subject.AsSpan(last.Index, last.Length));
                    }
                    break;
                // $_ inserts the entire subject, once per match.
                case ReplacementTokenKind.WholeString:
                    output.Append(subject.AsSpan());
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Compares AppendReplacement with Match.Result and returns false on any mismatch or exception.
    /// .NET numbers the unnamed (b) as 1 and the named groups after it, word 2 and tail 3. On zab a
    /// the pattern matches ab at index 1 with tail absent, then a at index 4 with only word
    /// present, so every template meets both present and absent groups.
    /// </summary>
    private static bool ReplacementParitySelfTest()
    {
        try
        {
            var expression = new Regex("(?<word>a)(b)?(?<tail>c)?",
                RegexOptions.CultureInvariant, MatchTimeout);
            var present = expression.GetGroupNumbers().ToHashSet();
            // The templates cover every token kind, references to absent numbers and names, a
            // trailing dollar, braced and leading-zero numbers, and a plain literal; each must
            // come out exactly as Match.Result produces it.
            var templates = new[]
            {
                "$2:$1/${word}/${3}/$$/$&/$`/$'/$+/$_/$99/${missing}/$",
                "${1}$01-$0",
                "literal",
            };
            for (var match = expression.Match("zab a"); match.Success; match = match.NextMatch())
            {
                foreach (var template in templates)
                {
                    var program = ReplacementProgram.Parse(template, expression, present);
                    var output = new BoundedUtf8Output(16_384);
                    AppendReplacement(output, "zab a", match, program);
                    // The bytes are decoded back to text for comparison; subject and templates are
                    // ASCII, so the decode is exact.
                    if (output.Truncated ||
                        Encoding.UTF8.GetString(output.Bytes) != match.Result(template))
                    {
                        return false;
                    }
                }
            }

            try
            {
                // 2147483648 is one past Int32.MaxValue; Parse must throw, and so must
                // Match.Result, or the test fails.
                ReplacementProgram.Parse("$2147483648", expression, present);
                return false;
            }
            catch (ArgumentException)
            {
                try
                {
                    expression.Match("a").Result("$2147483648");
                    return false;
                }
                catch (ArgumentException)
                {
                    // The bridge and .NET classic substitution share this limit.
                }
            }

            // The full expansion would be 262,144 characters times 32,768 references, about 8.6
            // billion bytes; with a 5-byte cap Append must stop after five a characters and set
            // Truncated, and every later token returns at once.
            var subject = new string('a', 262_144);
            var dense = new Regex("(a+)", RegexOptions.CultureInvariant, MatchTimeout);
            var denseProgram = ReplacementProgram.Parse(
                string.Concat(Enumerable.Repeat("$1", 32_768)),
                dense,
                dense.GetGroupNumbers().ToHashSet());
            var bounded = new BoundedUtf8Output(5);
            AppendReplacement(bounded, subject, dense.Match(subject), denseProgram);
            return bounded.Truncated &&
                   Encoding.UTF8.GetString(bounded.Bytes) == "aaaaa";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Start is inclusive and End exclusive, both in UTF-16 code units.
    /// </summary>
    private readonly record struct NativeSpan(int Start, int End);
    /// <summary>
    /// Captures is indexed by group number minus one.
    /// </summary>
    private sealed record MatchRecord(
        NativeSpan Span,
        NativeSpan?[] Captures,
        Match Match);


    /// <summary>
    /// Kinds produced by Parse: Literal for template text and for the second dollar of $$, Group
    /// for $&amp;, $n, ${n} and ${name}, and one kind each for $`, $', $+ and $_.
    /// </summary>
    private enum ReplacementTokenKind
    {
        Literal,
        Group,
        LeftPortion,
        RightPortion,
        LastGroup,
        WholeString,
    }

    /// <summary>
    /// Start and Length are used only by Literal, as a range of the template; GroupNumber only by
    /// Group.
    /// </summary>
    private readonly record struct ReplacementToken(
        ReplacementTokenKind Kind,
        int Start = 0,
        int Length = 0,
        int GroupNumber = 0);

    /// <summary>
    /// Immutable result of parsing a template once, reused for every match. LastGroupNumber is the
    /// group that $+ reads.
    /// </summary>
    private sealed record ReplacementProgram(
        string Template,
        ReplacementToken[] Tokens,
        int LastGroupNumber)
    {
        /// <summary>
        /// Scans for each dollar. A recognized reference flushes the pending literal before it and
        /// moves both cursor and literalStart past it; an unrecognized dollar only moves cursor, so
        /// it stays in the pending literal. For x$1y with group 1 present, the tokens are Literal
        /// x, Group 1, Literal y.
        /// </summary>
        public static ReplacementProgram Parse(
            string template,
            Regex expression,
            HashSet<int> presentNumbers)
        {
            var tokens = new List<ReplacementToken>();
            var literalStart = 0;
            var cursor = 0;

            void AddLiteral(int end)
            {
                if (end > literalStart)
                {
                    tokens.Add(new ReplacementToken(
                        ReplacementTokenKind.Literal,
                        literalStart,
                        end - literalStart));
                }
            }

            void AddRecognized(int dollar, int end, ReplacementToken token)
            {
                AddLiteral(dollar);
                tokens.Add(token);
                cursor = end;
                literalStart = end;
            }

            while (cursor < template.Length)
            {
                var dollar = template.IndexOf('$', cursor);
                if (dollar < 0) break;
                // A dollar as the last character cannot start a reference and stays literal.
                if (dollar + 1 >= template.Length)
                {
                    cursor = dollar + 1;
                    continue;
                }

                var marker = template[dollar + 1];
                switch (marker)
                {
                    case '$':
                        // .NET's literal escape: cover both existing dollars.
                        AddRecognized(dollar, dollar + 2, new ReplacementToken(
                            ReplacementTokenKind.Literal, dollar + 1, 1));
                        continue;
                    case '&':
                        AddRecognized(dollar, dollar + 2, new ReplacementToken(
                            ReplacementTokenKind.Group, GroupNumber: 0));
                        continue;
                    case '`':
                        AddRecognized(dollar, dollar + 2, new ReplacementToken(
                            ReplacementTokenKind.LeftPortion));
                        continue;
                    case '\'':
                        AddRecognized(dollar, dollar + 2, new ReplacementToken(
                            ReplacementTokenKind.RightPortion));
                        continue;
                    case '+':
                        AddRecognized(dollar, dollar + 2, new ReplacementToken(
                            ReplacementTokenKind.LastGroup));
                        continue;
                    case '_':
                        AddRecognized(dollar, dollar + 2, new ReplacementToken(
                            ReplacementTokenKind.WholeString));
                        continue;
                }

                // A brace counts only when at least one character follows it; otherwise $ and {
                // stay literal.
                var brace = marker == '{' && dollar + 2 < template.Length;
                var digitsStart = dollar + (brace ? 2 : 1);
                if (digitsStart < template.Length && template[digitsStart] is >= '0' and <= '9')
                {
                    var value = 0;
                    var digitsEnd = digitsStart;
                    while (digitsEnd < template.Length &&
                           template[digitsEnd] is >= '0' and <= '9')
                    {
                        var digit = template[digitsEnd] - '0';
                        // Checked before multiplying: int.MaxValue / 10 is 214748364 with
                        // remainder 7, so 2147483647 is accepted and 2147483648 throws, even where
                        // the reference would not otherwise be recognized.
                        if (value > int.MaxValue / 10 ||
                            (value == int.MaxValue / 10 && digit > int.MaxValue % 10))
                        {
                            throw new ArgumentException(
                                "A replacement capture number exceeds Int32.MaxValue.");
                        }
                        value = value * 10 + digit;
                        digitsEnd++;
                    }

                    // A braced number needs its closing brace, and every number must name an
                    // existing group; otherwise the dollar sequence stays literal. $01 reads as 1
                    // and $99 without group 99 stays literal. An unbraced digit run is read in
                    // full, so $12 refers to group 12 only.
                    if ((!brace || (digitsEnd < template.Length && template[digitsEnd] == '}')) &&
                        presentNumbers.Contains(value))
                    {
                        AddRecognized(dollar, brace ? digitsEnd + 1 : digitsEnd,
                            new ReplacementToken(
                                ReplacementTokenKind.Group,
                                GroupNumber: value));
                        continue;
                    }
                }
                else if (brace && digitsStart < template.Length &&
                         IsBoundaryWordCharacter(template[digitsStart]))
                {
                    // Reached for a brace followed by a non-digit word character; the name runs to
                    // the first non-word character and counts only if that is a closing brace.
                    var nameEnd = digitsStart + 1;
                    while (nameEnd < template.Length && IsBoundaryWordCharacter(template[nameEnd]))
                    {
                        nameEnd++;
                    }

                    if (nameEnd < template.Length && template[nameEnd] == '}')
                    {
                        var name = template[digitsStart..nameEnd];
                        // GroupNumberFromName returns -1 for an unknown name, which leaves
                        // ${missing} as literal text.
                        var number = expression.GroupNumberFromName(name);
                        if (number >= 0)
                        {
                            AddRecognized(dollar, nameEnd + 1,
                                new ReplacementToken(
                                    ReplacementTokenKind.Group,
                                    GroupNumber: number));
                            continue;
                        }
                    }
                }

                // Not a reference: the search resumes after this dollar without flushing, so the
                // dollar joins the surrounding literal.
                cursor = dollar + 1;
            }

            // Flushes the text after the last reference, or the whole template when none was
            // found.
            AddLiteral(template.Length);
            // The last entry of GetGroupNumbers becomes the $+ target; a pattern without groups
            // yields 0.
            var numbers = expression.GetGroupNumbers();
            return new ReplacementProgram(
                template,
                tokens.ToArray(),
                numbers.Length == 0 ? 0 : numbers[^1]);
        }

        private static bool IsBoundaryWordCharacter(char value)
        {
            // A ${name} reference accepts .NET boundary word characters: letters,
            // non-spacing marks, decimal digits, connector punctuation, and joiners.
            // Surrogate code units cannot identify a standalone astral word character.
            if (value is '\u200c' or '\u200d') return true;
            return CharUnicodeInfo.GetUnicodeCategory(value) switch
            {
                UnicodeCategory.UppercaseLetter or
                UnicodeCategory.LowercaseLetter or
                UnicodeCategory.TitlecaseLetter or
                UnicodeCategory.ModifierLetter or
                UnicodeCategory.OtherLetter or
                UnicodeCategory.NonSpacingMark or
                UnicodeCategory.DecimalDigitNumber or
                UnicodeCategory.ConnectorPunctuation => true,
                _ => false,
            };
        }
    }

    /// <summary>
    /// Collects UTF-8 bytes up to maximumBytes. Text is encoded one Unicode scalar at a time, and a
    /// scalar that would not fit in full sets Truncated, so the bytes never exceed the cap or end
    /// in a partial sequence.
    /// </summary>
    private sealed class BoundedUtf8Output(int maximumBytes)
    {
        private readonly ArrayBufferWriter<byte> _writer = new();

        public int ByteCount => _writer.WrittenCount;
        public bool Truncated { get; private set; }
        public ReadOnlySpan<byte> Bytes => _writer.WrittenSpan;

        public void Append(ReadOnlySpan<char> value)
        {
            // Once truncated, later appends are ignored so the bytes stay a prefix of the full
            // output.
            if (Truncated) return;
            while (!value.IsEmpty)
            {
                // A lone or trailing surrogate fails to decode and is written as U+FFFD, three
                // bytes in UTF-8, consuming one code unit.
                if (Rune.DecodeFromUtf16(value, out var rune, out var consumed) !=
                    OperationStatus.Done)
                {
                    rune = Rune.ReplacementChar;
                    consumed = 1;
                }

                var encodedLength = rune.Utf8SequenceLength;
                // With a cap of 5 and 3 bytes written, a euro sign needs 3 more; 6 exceeds 5, so
                // none of it is written.
                if (ByteCount + encodedLength > maximumBytes)
                {
                    Truncated = true;
                    return;
                }
                var buffer = _writer.GetSpan(encodedLength);
                var produced = rune.EncodeToUtf8(buffer);
                _writer.Advance(produced);
                value = value[consumed..];
            }
        }
    }
}
