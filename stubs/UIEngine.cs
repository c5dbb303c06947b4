// Stand-in for the UI engine that runs an interactive test with a person. It records what it
// was asked to show and answers with the person's answers that it was given.
namespace UIEngine.Models
{
    public class SubTestParam
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public class SubTestInfo
    {
        public string Key { get; set; } = string.Empty;
        public List<SubTestParam> Parameters { get; set; } = [];
    }
}

namespace UIEngine
{
    using UIEngine.Models;

    /// <param name="status">The person's status: Passed, Failed or Aborted.</param>
    /// <param name="results">The result entries, such as "SSIDName:Lab;Band:5GHz".</param>
    /// <param name="errorCodes">The error codes the UI reports.</param>
    public class uiEngineServerInterfaces(string status, List<string> results, List<string> errorCodes)
    {
        public record Invocation(string IdmName, string ItemId, List<SubTestParam> Parameters);

        public List<Invocation> Invocations { get; } = [];

        public Task InvokeUI(string idmName, int mode, string itemId, List<SubTestParam> parameters, CancellationToken token)
        {
            Invocations.Add(new Invocation(idmName, itemId, parameters.Select(p => new SubTestParam { Name = p.Name, Value = p.Value }).ToList()));
            return Task.CompletedTask;
        }

        public Task<string> GetTestStatus() => Task.FromResult(status);

        public Task<List<string>> GetTestResultList() => Task.FromResult(results);

        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(errorCodes);
    }
}
