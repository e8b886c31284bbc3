/*
 * Tests shared model types on their own, without a host. Covered are the registration result
 * factories, the task storage JSON round trip, merging two JSON documents, trimming and validating
 * the coordinator payload, and writing an operating system enum by name.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Ixtalor.Core.Models.Agents.Api.Coordinators;
using Ixtalor.Core.Models.Agents.Helpers;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Core.Models.Agents.Types;
using Ixtalor.Models.Abstractions;
using Xunit;

namespace Agent.Tests;

public class ModelsTests
{
    /// <summary>
    /// A record, so Assert.Equal compares the values read back by content.
    /// </summary>
    private record Stored(string Name, int Count);

    [Fact]
    public void RegistrationResults()
    {
        var configs = new[] { new WorkConfigInfo { Name = "wc" } };
        var ok = AgentRegistrationResult.Success(configs, "1.1.0");
        Assert.Equal(AgentRegistrationResultTypes.Success, ok.Result);
        // Success keeps the array instance it was given.
        Assert.Same(configs, ok.WorkConfigs);
        Assert.Equal("1.1.0", ok.ApiVersion);

        var key = AgentRegistrationResult.KeyNotFound("k1");
        Assert.Equal(AgentRegistrationResultTypes.Failure, key.Result);
        Assert.Equal("Agent has not been added because token k1 is not found or has expired.", key.Message);
        Assert.Equal(AgentRegistrationResultTypes.Failure, AgentRegistrationResult.AgentNotFound().Result);
        Assert.Equal("Agent is not found.", AgentRegistrationResult.AgentNotFound().Message);
        Assert.Equal(AgentRegistrationResultTypes.Failure, AgentRegistrationResult.AgentAlreadyRegistered().Result);
        Assert.Equal("Agent has been already registered.", AgentRegistrationResult.AgentAlreadyRegistered().Message);
        // A failure result has an empty work config list rather than null.
        Assert.Empty(key.WorkConfigs);
    }

    [Fact]
    public void TaskStorageRoundTrips()
    {
        var result = new AgentTaskResult();
        Assert.Equal(AgentTaskExecutingStatuses.Success, result.Status);
        // Writes the record as JSON into GlobalStorage, and camel-case options read it back into
        // the same values.
        result.SetJsonStorage(new Stored("a", 2));
        var info = new AgentTaskInfo { GlobalStorage = result.GlobalStorage };
        Assert.Equal(new Stored("a", 2), info.Storage<Stored>(JsonHelper.CamelCaseOptions));
        info.GlobalStorage.Value = "  ";
        // Storage that is only whitespace reads back as null.
        Assert.Null(info.Storage<Stored>());
    }

    [Fact]
    public void MergeGivesSourcePriority()
    {
        // The expected merge: a takes the source's 1, n is merged key by key (x from the source, y
        // kept), the source's null leaves "keep" in place, and s, found only in the source, is
        // added.
        using var src = JsonDocument.Parse("""{"a":1,"n":{"x":1},"z":null,"s":5}""");
        using var dst = JsonDocument.Parse("""{"a":0,"n":{"x":0,"y":2},"z":"keep"}""");
        using var merged = JsonHelper.Merge(src, dst)!;
        var root = merged.RootElement;
        Assert.Equal(1, root.GetProperty("a").GetInt32());
        Assert.Equal(1, root.GetProperty("n").GetProperty("x").GetInt32());
        Assert.Equal(2, root.GetProperty("n").GetProperty("y").GetInt32());
        Assert.Equal("keep", root.GetProperty("z").GetString());
        Assert.Equal(5, root.GetProperty("s").GetInt32());

        using var array = JsonDocument.Parse("[1]");
        // With a source that is not an object, Merge returns that source document itself.
        Assert.Same(array, JsonHelper.Merge(array, dst));
    }

    [Fact]
    public void CoordinatorPayloadIsTrimmedAndValidated()
    {
        // Name is trimmed when it is read.
        var model = JsonSerializer.Deserialize<CoordinatorPostViewModel>("""{"Name":"  main  ","OwnerWorkGroup":{"Id":3}}""")!;
        Assert.Equal("main", model.Name);
        Assert.Empty(Validate(model));

        model.Name = null!;
        model.OwnerWorkGroup = null!;
        // Both required messages come back, in the order the properties are checked.
        Assert.Equal(new[] { "Coordinator name is required.", "Agent token owner work group is required." }, Validate(model));

        model.Name = "main";
        model.OwnerWorkGroup = new BasicIdPostViewModel { Id = 0 };
        // An owner work group with Id 0 fails validation.
        Assert.Equal(new[] { "Invalid agent token owner work group identifier value." }, Validate(model));
    }

    [Fact]
    public void AgentInfoShowsOperationSystemByName()
    {
        var json = JsonSerializer.Serialize(new AgentInfo { OperationSystemType = OperationSystemType.Windows });
        // The enum is written by its name, not its number.
        Assert.Contains("\"OperationSystemType\":\"Windows\"", json);
    }

    /// <summary>
    /// Passing true checks every validation attribute, not only the required ones. The messages are
    /// returned in the order they were found.
    /// </summary>
    private static string?[] Validate(object model)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), results, true);
        return results.Select(x => x.ErrorMessage).ToArray();
    }
}
