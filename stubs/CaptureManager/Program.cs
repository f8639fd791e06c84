// Stand-in for the capture UI program (Calbevex.BELVIZA.CaptureManager.exe), another product that
// can't be had here. It hosts ICaptureManagerUI at its baseAddress setting, checks the JWT in MA
// mode, keeps the loaded workflow and the parameters given to it, and prints each call.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.Utilities.JWT;

namespace Calbevex.BELVIZA.CaptureManager
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CaptureManagerUI : ICaptureManagerUI
    {
        private string _workflowName;
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        static void Main()
        {
            var host = new ServiceHost(new CaptureManagerUI(), new Uri(ConfigurationManager.AppSettings["baseAddress"]));
            var endpoint = host.AddServiceEndpoint(typeof(ICaptureManagerUI), new BasicHttpBinding(), "");
            if ("MA".Equals(ConfigurationManager.AppSettings["LicenseMode"], StringComparison.InvariantCultureIgnoreCase))
            {
                endpoint.Behaviors.Add(new JwtValidationEndpointBehavior());
            }
            host.Open();
            Console.WriteLine("Capture UI stand-in listening at {0}", host.BaseAddresses[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void LoadWorkflowWParams(string workflowName, string cultureCode, string captureDevice)
        {
            Console.WriteLine("LoadWorkflowWParams({0}, {1}, {2})", workflowName, cultureCode, captureDevice);
            _workflowName = workflowName;
            _parameters.Clear();
        }

        public void AddWorkflowParameter(string activityName, string propertyName, string value)
        {
            Console.WriteLine("AddWorkflowParameter({0}, {1}, {2})", activityName, propertyName, value);
            _parameters[activityName + "." + propertyName] = value;
        }

        public bool ExecuteWorkflow()
        {
            Console.WriteLine("ExecuteWorkflow() {0}", _workflowName);
            return _workflowName != null;
        }

        public string GetWorkflowResult(string activityName, string propertyName)
        {
            Console.WriteLine("GetWorkflowResult({0}, {1})", activityName, propertyName);
            string value;
            _parameters.TryGetValue(activityName + "." + propertyName, out value);
            return value;
        }

        public Dictionary<string, string> GetWorkflowResults()
        {
            Console.WriteLine("GetWorkflowResults()");
            return _parameters;
        }
    }
}
