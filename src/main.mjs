// The JavaScript host: it loads the built bridge, prints its identity, then answers each
// request line on standard input with one response line.
import { createInterface } from "node:readline";
import { dotnet } from "./bin/Release/net10.0/wwwroot/_framework/dotnet.js";

const { getAssemblyExports, getConfig } = await dotnet.create();
const { RegexBridge } = await getAssemblyExports(getConfig().mainAssemblyName);

console.log(RegexBridge.Identity());
for await (const line of createInterface({ input: process.stdin, crlfDelay: Infinity })) {
    console.log(RegexBridge.Run(line));
}
