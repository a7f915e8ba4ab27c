// Stand-in for LicenseApi, the vendor's licensing client, which asks the vendor's licence server.
// The server is not rebuilt: this stand-in always refuses. Every status is DEMO, every activation
// fails, and every item is over the limit. Only the request file is local work and is written for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LicenseApi
{
    public enum ToolVersion { Full, Trial, Free, Professional, Expired, DEMO, TIME_OVER }

    public enum ItemStatus { ITEM_LIMIT_EXCEEDED }

    public enum PricingType { yearly, Lifetime }

    public class SubscriptionRequestModel
    {
        public int ModuleIndex { get; set; }
        public string ModelName { get; set; } = "";
        public PricingType pricingType { get; set; }
    }

    public class LicenseController
    {
        private const string Refused = "The licence was refused: no licence server is available.";
        private readonly int _toolId;
        private readonly string _toolName;

        public LicenseController(int toolId, string toolName)
        {
            _toolId = toolId;
            _toolName = toolName;
        }

        public ToolVersion GetLicenceStatus(int period) => ToolVersion.DEMO;

        public bool ActivateLicenseByKey(string licenseKey, int moduleId, out string response)
        {
            response = Refused;
            return false;
        }

        public bool ActivateLicense(string licenseFilePath, out string response)
        {
            response = Refused;
            return false;
        }

        public ItemStatus GetItemStatusOnAddItem(int moduleId, string moduleName, string itemPath, ref string error)
        {
            error = "License Limit Exceeded: " + Path.GetFileName(itemPath) + " can't be processed without a licence.";
            return ItemStatus.ITEM_LIMIT_EXCEEDED;
        }

        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> requests)
        {
            var text = new StringBuilder();
            text.AppendLine("ToolId=" + _toolId);
            text.AppendLine("ToolName=" + _toolName);
            foreach (var request in requests)
                text.AppendLine($"Module={request.ModuleIndex};{request.ModelName};{request.pricingType}");

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string path = Path.Combine(folder, $"{_toolName}_LicenceRequest_{DateTime.Now:yyyyMMdd-HHmmss}.req");
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}
