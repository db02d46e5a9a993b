import { test } from "node:test";
import assert from "node:assert/strict";
import { spawn } from "node:child_process";
import { fileURLToPath } from "node:url";

const start = fileURLToPath(new URL("../src/main.mjs", import.meta.url));

// Runs the real start, writes one request a line and returns the identity line and the answers.
async function bridge(...requests) {
    const child = spawn(process.execPath, [start], { stdio: ["pipe", "pipe", "inherit"] });
    child.stdin.end(requests.map(request =>
        (typeof request === "string" ? request : JSON.stringify(request)) + "\n").join(""));
    let text = "";
    for await (const chunk of child.stdout) text += chunk;
    const [identity, ...answers] = text.trimEnd().split("\n");
    return { identity, answers: answers.map(line => JSON.parse(line)) };
}

const execute = (pattern, subject, flags = "g", limits = {}) => ({
    abi: 1, operation: "execute", pattern, subject, flags,
    maximumMatches: 100, maximumCaptureRows: 1000, ...limits,
});
const replace = (pattern, subject, replacement, flags = "g", limits = {}) => ({
    ...execute(pattern, subject, flags), operation: "replace", replacement,
    maximumOutputBytes: 1000, ...limits,
});
const decoded = answer => Buffer.from(answer.outputBase64, "base64").toString("utf8");

test("identity: the first line reports the bridge after its self-test", async () => {
    const { identity, answers } = await bridge();
    assert.equal(identity,
        "dotnet-regex|10.0.10|System.Text.RegularExpressions|utf16|culture-invariant|replacement-parity");
    assert.deepEqual(answers, []);
});

test("execute: every match with 'g', only the first without it", async () => {
    const { answers: [global, first] } = await bridge(
        execute("(?<word>b)?(a)", "ba a"), execute("(?<word>b)?(a)", "ba a", ""));
    const matches = [
        { span: [0, 2], captures: [[1, 2], [0, 1]] },
        { span: [3, 4], captures: [[3, 4], null] },
    ];
    assert.deepEqual(global, {
        abi: 1, ok: true, groupCount: 2, groupNames: [[2, "word"]], matches, resultsTruncated: false,
    });
    assert.deepEqual(first.matches, matches.slice(0, 1));
});

test("execute: numbering gaps, match and row budgets, right to left", async () => {
    const { answers: [gap, byMatches, byRows, noGroups, rightToLeft] } = await bridge(
        execute("(a)|(?<5>x)", "xa"),
        execute("a", "aaa", "g", { maximumMatches: 2 }),
        execute("(a)(b)?(c)?", "aaaa", "g", { maximumCaptureRows: 10 }),
        execute("a", "aaa", "g", { maximumCaptureRows: 2 }),
        execute("a", "a-a", "gr"));
    assert.equal(gap.groupCount, 5);
    assert.deepEqual(gap.matches.map(match => match.captures), [
        [null, null, null, null, [0, 1]],
        [[1, 2], null, null, null, null],
    ]);
    for (const [answer, count] of [[byMatches, 2], [byRows, 3], [noGroups, 2]]) {
        assert.equal(answer.matches.length, count);
        assert.equal(answer.resultsTruncated, true);
    }
    assert.deepEqual(rightToLeft.matches.map(match => match.span), [[2, 3], [0, 1]]);
});

test("replace: the template's references and literals", async () => {
    const { answers: [answer] } = await bridge(
        replace("(a)(?<name>b)", "xaby", "[$1|${name}|$$|$&|$`|$'|$+|$_|$99]"));
    assert.equal(decoded(answer), "x[a|b|$|ab|x|y|b|xaby|$99]y");
    assert.equal(answer.outputBytes, 27);
    assert.equal(answer.outputTruncated, false);
});

test("replace: the byte limit stops before a whole character, 'r' keeps subject order", async () => {
    const { answers: [truncated, rightToLeft, emptyAtSameStart] } = await bridge(
        replace("z", "ab\u20ac", "", "g", { maximumOutputBytes: 4 }),
        replace("a", "a1a2", "[$&]", "gr"),
        replace("a*", "baa", "X", "gr"));
    assert.equal(decoded(truncated), "ab");
    assert.equal(truncated.outputBytes, 2);
    assert.equal(truncated.outputTruncated, true);
    assert.equal(decoded(rightToLeft), "[a]1[a]2");
    assert.equal(decoded(emptyAtSameStart), "XbXX");
});

test("failures: each with its phase and code", async () => {
    const cases = [
        ["not json", "bridge", "invalid-json"],
        [execute("a", "a", "g", { maximumMatches: 1.5 }), "bridge", "invalid-json"],
        [{ ...execute("a", "a"), abi: 2 }, "bridge", "unsupported-abi"],
        [{ ...execute("a", "a"), operation: "split" }, "bridge", "invalid-operation"],
        [execute("a", "a", "g", { maximumMatches: 0 }), "bridge", "invalid-limit"],
        [replace("a", "a", "", "g", { maximumOutputBytes: 0 }), "bridge", "invalid-limit"],
        [execute("a(b", "a"), "compile", "regex-parse-error"],
        [execute("a", "a", "q"), "compile", "regex-parse-error"],
        [execute("(?<1001>a)", "a"), "compile", "capture-group-limit"],
        [replace("a", "a", "$2147483648"), "replacement", "replacement-error"],
        ["[1]", "bridge", "bridge-error"],
    ];
    const { answers } = await bridge(...cases.map(([request]) => request));
    assert.deepEqual(answers.map(answer => [answer.ok, answer.phase, answer.code]),
        cases.map(([, phase, code]) => [false, phase, code]));
    assert.equal(answers[6].position, 3);
    assert.equal(answers[6].message, "Invalid pattern 'a(b' at offset 3. Not enough )'s.");
});

test("failures: catastrophic backtracking times out", async () => {
    const { answers: [answer] } = await bridge(execute("(a+)+$", "a".repeat(40) + "b"));
    assert.deepEqual([answer.phase, answer.code], ["match", "match-timeout"]);
});
