/*
 * Declares the SOAP operations a web client calls on the capture manager service: loading a
 * workflow, adding activity parameters, running it and reading its results, exchanging licence
 * data, and listing installed capture devices by kind. The workflow operations match those of
 * ICaptureManagerUI, the program the service forwards them to.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Calbevex.BELVIZA.API
{
    /// <summary>
    /// The SOAP contract that web clients call on the capture manager service.
    /// </summary>
    [ServiceContract]
    public interface ICaptureManager
    {
        /// <summary>
        /// With no capture UI program listening at the clientAddress setting, this call ends in a
        /// FaultException, as the tests show.
        /// </summary>
        [OperationContract]
        void LoadWorkflow(string workflowName, string cultureCode = null);

        [OperationContract]
        void LoadWorkflowWParams(string workflowName, string cultureCode = null, string captureDevice = null);

        [OperationContract]
        void AddWorkflowParameter(string activityName, string propertyName, string value);

        [OperationContract]
        bool ExecuteWorkflow();

        [OperationContract]
        string GetWorkflowResult(string activityName, string propertyName);

        [OperationContract]
        Dictionary<string, string> GetWorkflowResults();

        [OperationContract]
        string GetProductKey();

        /// <summary>
        /// The tests build response as Base64 of AES ciphertext, keyed by the first 16 bytes of the
        /// SHA-256 of featureid with a zero IV; a value that is not Base64 ends in a fault.
        /// </summary>
        [OperationContract]
        void SetLicenseResponse(string featureid, string response);

        [OperationContract]
        List<string> GetPhotoDeviceNames();

        [OperationContract]
        List<string> GetSignatureDeviceNames();

        [OperationContract]
        List<string> GetDocumentDeviceNames();

        [OperationContract]
        List<string> GetFingerprintVerifyDeviceNames();

        [OperationContract]
        List<string> GetFingerprintCaptureDeviceNames();

        [OperationContract]
        List<string> GetIrisDeviceNames();

        [OperationContract]
        List<string> GetPinPadDeviceNames();

        [OperationContract]
        List<string> GetOtherDeviceNames();
    }
}
