// Stand-in for the product's cloud API, for local runs and tests: TaskManager and ChatManager handlers.
using System.Text.Json.Nodes;

namespace CloudApi;

public static partial class Api
{
    static JsonObject NewTask(JsonObject project, string name, string description) => new()
    {
        ["Id"] = Guid.NewGuid(), ["ProjectId"] = project["Id"]?.DeepClone(), ["Name"] = name, ["Description"] = description,
        ["Status"] = "Planned", ["BranchName"] = null, ["AssignedToUserId"] = null,
        ["ImplementationThreads"] = new JsonArray(), ["ConfigDiffs"] = new JsonArray(), ["ReviewComments"] = new JsonArray(),
    };

    static JsonObject TaskOf(JsonObject p)
    {
        var task = Store.TaskById(p.G("TaskId"));
        return Store.Gid(task["ProjectId"]) == p.G("ProjectId") ? task : throw new StubException(404, $"Task {p.G("TaskId")} is not in project {p.G("ProjectId")}");
    }

    static JsonObject ChatThread(JsonObject p) => Store.Find(Store.Threads, p.G("ThreadId"), "Thread");

    /// Null for a task that the project doesn't have or that is complete, as LocalTaskManager reads it.
    static JsonNode? GetTask(JsonObject p, Caller c) =>
        Store.FindOrNull(Store.Tasks, p.G("TaskId")) is { } task && Store.Gid(task["ProjectId"]) == p.G("ProjectId") && task.S("Status") != "Complete" ? task.DeepClone() : null;

    static JsonNode GetTaskByBranchName(JsonObject p, Caller c)
    {
        var branch = p.Req("BranchName");
        var task = Store.Of(Store.Tasks, p.G("ProjectId")).FirstOrDefault(t => string.Equals(t.S("BranchName"), branch, StringComparison.OrdinalIgnoreCase));
        return new JsonObject { ["Task"] = task?.DeepClone() };
    }

    static JsonNode AddThreadToTask(JsonObject p, Caller c)
    {
        var (task, threadId) = (TaskOf(p), p.G("ThreadId"));
        var threads = task.A("ImplementationThreads");
        threads.RemoveWhere(t => Store.Gid(t["ThreadId"]) == threadId);
        threads.Add(new JsonObject { ["ThreadId"] = threadId, ["LastUpdated"] = DateTime.UtcNow });
        if (Store.FindOrNull(Store.Threads, threadId) is { } thread) thread["TaskId"] = task["Id"]?.DeepClone();
        return Store.Ok("Thread added to task");
    }

    static JsonNode MarkTaskInProgress(JsonObject p, Caller c)
    {
        var task = TaskOf(p);
        task["BranchName"] = p.Req("BranchName");
        task["Status"] = "InProgress";
        task["AssignedToUserId"] = c.UserId;
        return Store.Ok("Task in progress");
    }

    /// Stores (or replaces) the task's diff for one config (Name + Type); a SecretValue becomes a project secret referenced by SecretId.
    static JsonNode AddConfigDiffToTask(JsonObject p, Caller c)
    {
        var (task, name, type) = (TaskOf(p), p.Req("ConfigName"), p.S("Type"));
        Guid? secretId = p.S("SecretValue") is { } secret ? AddSecret(Proj(p), name, p.S("Description"), secret) : null;
        var diffs = task.A("ConfigDiffs");
        diffs.RemoveWhere(d => d["Value"] is JsonObject v && v.S("Name") == name && v.S("Type") == type);
        diffs.Add(new JsonObject
        {
            ["Operation"] = p["Operation"]?.DeepClone(),
            ["Value"] = new JsonObject
            {
                ["Name"] = name, ["Type"] = type, ["Value"] = p["ConfigValue"]?.DeepClone(), ["IsSecret"] = p.B("IsSecret"),
                ["SecretId"] = secretId, ["Description"] = p["Description"]?.DeepClone(),
            },
        });
        return Store.Ok("Config diff stored");
    }

    static JsonNode ClearTaskConfigDiffs(JsonObject p, Caller c)
    {
        TaskOf(p)["ConfigDiffs"] = new JsonArray();
        return Store.Ok("Config diffs cleared");
    }

    /// Merges the task branch into main in the bare remote; Complete on success, MergeBlocked when the merge fails.
    static JsonNode CompleteTask(JsonObject p, Caller c)
    {
        var task = TaskOf(p);
        if (task.S("BranchName") is not { Length: > 0 } branch) return Store.Fail("The task has no branch.");
        var (ok, message, sha) = Gitea.MergeIntoMain(Repo(Proj(p)), branch, $"Merge branch '{branch}' (task: {task.S("Name")})");
        task["Status"] = ok ? "Complete" : "MergeBlocked";
        if (ok) { task["CompletedAtUtc"] = DateTime.UtcNow; task["MergeCommitSha"] = sha; }
        return new JsonObject { ["Success"] = ok, ["Message"] = message, ["MergeCommitSha"] = sha };
    }

    static JsonNode InitiateChat(JsonObject p, Caller c)
    {
        var id = Guid.NewGuid();
        Store.Threads.Add(new JsonObject
        {
            ["Id"] = id, ["ProjectId"] = Proj(p)["Id"]?.DeepClone(), ["TaskId"] = p["TaskId"]?.DeepClone(), ["AgentType"] = p["AgentType"]?.DeepClone(),
            ["UserId"] = c.UserId, ["CreatedUtc"] = DateTime.UtcNow, ["Messages"] = new JsonArray(),
        });
        return new JsonObject { ["Success"] = true, ["ThreadId"] = id.ToString() };
    }

    static JsonNode RefreshCodingAgentContextOnResume(JsonObject p, Caller c)
    {
        var thread = ChatThread(p);
        thread["ContextRefreshedUtc"] = DateTime.UtcNow;
        return new JsonObject { ["Success"] = true, ["ThreadId"] = thread["Id"]?.DeepClone() };
    }

    static JsonNode GetThread(JsonObject p, Caller c) => ChatThread(p).DeepClone();

    static JsonNode AddSystemMessageToThread(JsonObject p, Caller c)
    {
        if (Store.Gid(p["ThreadId"]) is not { } id || Store.FindOrNull(Store.Threads, id) is not { } thread)
            return new JsonObject { ["Success"] = false, ["ErrorMessage"] = $"Thread {p.S("ThreadId")} not found" };
        thread.A("Messages").Add(new JsonObject { ["Type"] = "SystemMessageDto", ["Id"] = Guid.NewGuid(), ["Timestamp"] = DateTime.UtcNow, ["Content"] = p.Txt("Content") });
        return new JsonObject { ["Success"] = true, ["ErrorMessage"] = null };
    }
}
