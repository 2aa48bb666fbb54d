namespace WelteTo.Types;

/// <summary>
/// One deployed Cyneza workflow as the Account component hands it on: the key to run it with, its id and name, and
/// the service it lives on.
/// </summary>
public class CynezaWorkflow
{
    public CynezaWorkflow(string apiKey, string workflowId, string workflowName, string baseUrl)
    {
        ApiKey = apiKey;
        WorkflowId = workflowId;
        WorkflowName = workflowName;
        BaseUrl = baseUrl;
    }

    public string ApiKey { get; }
    public string WorkflowId { get; }
    public string WorkflowName { get; }
    public string BaseUrl { get; }

    /// <summary>
    /// A workflow can run only with a key and an id; the empty workflow Select Workflow outputs when it has nothing
    /// to choose from is not valid.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(WorkflowId);
}
