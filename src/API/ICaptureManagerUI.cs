using System.Collections.Generic;
using System.ServiceModel;

namespace Calbevex.BELVIZA.API
{
    /// <summary>
    /// The contract of the capture UI program, which runs the workflows that the service forwards.
    /// </summary>
    [ServiceContract]
    public interface ICaptureManagerUI
    {
        [OperationContract]
        void LoadWorkflowWParams(string workflowName, string cultureCode, string captureDevice);

        [OperationContract]
        void AddWorkflowParameter(string activityName, string propertyName, string value);

        [OperationContract]
        bool ExecuteWorkflow();

        [OperationContract]
        string GetWorkflowResult(string activityName, string propertyName);

        [OperationContract]
        Dictionary<string, string> GetWorkflowResults();
    }
}
