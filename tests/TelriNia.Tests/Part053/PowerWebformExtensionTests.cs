using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Tests.Part050;
using Xunit;

namespace TelriNia.Tests.Part053
{
    public class PowerWebformExtensionTests
    {
        /// <summary>050's ProcessWebFormActivity hands a post set to state 311060001 to the processor; its
        /// solution-cleanup guard reads the flag of the cleanup setting first; without that setting it goes on.</summary>
        [Theory]
        [InlineData(false, "Hidden string 900")]
        [InlineData(null, "Hidden string 900")]
        [InlineData(true, "Cannot delete powr_webformprocessor because a component is still in use.")]
        public void TheProcessorStopsAtTheCleanupGuardOrAtAHiddenString(bool? anyExist, string message)
        {
            var (host, _, json) = WebFormPostTests.WebForm(anyExist);
            var post = host.Organization.Insert(new Entity("ppfm_webformpost") { ["ppfm_state"] = new OptionSetValue(WebFormPostTests.New), ["ppfm_name"] = json });

            host.Service.Update(new Entity("ppfm_webformpost", post) { ["ppfm_state"] = new OptionSetValue(WebFormPostTests.Processing) });

            Assert.Contains(host.Trace, t => t.Contains(message));
            Assert.Equal(anyExist != true, host.Trace.Any(t => t.Contains("Hidden string")));
            Assert.Equal(WebFormPostTests.Failed, host.Organization.Find("ppfm_webformpost", post).GetAttributeValue<OptionSetValue>("ppfm_state").Value);
        }
    }
}
