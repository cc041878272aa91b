// A plain stand-in for the `claude` command line (Claude Code), a host program outside this
// repository. It does only what obrenix-mcp --register and --unregister call:
//   claude mcp add --scope user NAME -- COMMAND [ARGS...]
//   claude mcp remove --scope user NAME
// on the mcpServers object of ~/.claude.json.
using System.Text.Json;
using System.Text.Json.Nodes;

var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json");
var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
var servers = root["mcpServers"] as JsonObject ?? new JsonObject();
root["mcpServers"] = servers;

if (args is ["mcp", "add", "--scope", "user", var name, "--", var command, ..])
{
    servers[name] = new JsonObject
    {
        ["type"] = "stdio", ["command"] = command,
        ["args"] = new JsonArray(args[7..].Select(a => (JsonNode)a).ToArray()),
    };
    Console.WriteLine($"Added stdio MCP server {name} with command: {command} to user config");
}
else if (args is ["mcp", "remove", "--scope", "user", var removed])
{
    if (!servers.Remove(removed))
    {
        Console.Error.WriteLine($"No user-scoped MCP server found with name: {removed}");
        return 1;
    }
    Console.WriteLine($"Removed MCP server {removed} from user config");
}
else
{
    Console.Error.WriteLine("claude (stand-in): only 'mcp add --scope user' and 'mcp remove --scope user' are done here");
    return 1;
}
File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
return 0;
