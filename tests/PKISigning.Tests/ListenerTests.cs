/*
 * Tests the running request listener over HTTP, using the URL and the Send, Post and Base64
 * helpers from the static using. They check the isrunning answer, a JSON request answered in JSON,
 * the refusal of an empty body, and the error code for each faulty XML request.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static PKISigning.Tests.StandIn;

namespace PKISigning.Tests
{
    /// <summary>The listener as the program joins it: its answers and its request checks.</summary>
    public class ListenerTests
    {
        [Fact]
        public void IsRunningAnswersThatTheServiceRuns()
        {
            // The expected text begins with the AppName that frmStart sets.
            using (var client = new WebClient())
                Assert.Equal("PKI Solution. : Service is running", client.DownloadString(ListenerUrl + "isrunning"));
        }

        [Fact]
        public void JsonRequestIsAnsweredInJson()
        {
            // ts is the current time in round-trip format, so the time-stamp checks pass and the
            // command's own failure is what gets answered.
            string json = "{\"request\":{\"command\":\"pkinetworkversign\",\"ts\":\"" + DateTimeOffset.Now.ToString("O") + "\",\"txn\":\"J-1\"," +
                "\"certificate\":{\"attribute\":[\"TC=SG\"]},\"file\":{\"attribute\":[\"type=text\"]},\"data\":\"" + Base64("no signature here") + "\"}}";
            JObject answer = JObject.Parse(Post(json));
            // The txn is echoed back, so the caller can match the answer to its request.
            Assert.Equal("J-1", (string)answer["response"]["txn"]);
            Assert.Equal("failed", (string)answer["response"]["status"]);
            Assert.Equal("OT-99", (string)answer["response"]["error"]["code"]);
        }

        [Fact]
        public void EmptyBodyIsRefused()
        {
            // An empty body is refused with this text, with no status or code needed.
            Assert.Equal("Request Xml can't be Blank", Send("").error);
        }

        /// <summary>
        /// Each row is a nearly complete request with one part changed: an unknown command (ER-05),
        /// type doc (PE-03), a single-number cood (PE-06), a size of "a,b" (PE-07), pkinetworkenc
        /// (PE-08), an old ts (PE-10), a ts of "yesterday" (PE-11), and a certificate given only by
        /// CN (PE-02).
        /// </summary>
        [Theory]
        [InlineData("<request><command>pkinetworkxyz</command><ts></ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>xml</attribute></file><data>eA==</data></request>", "ER-05")]
        [InlineData("<request><command>pkinetworksign</command><ts></ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>doc</attribute></file><data>eA==</data></request>", "PE-03")]
        [InlineData("<request><command>pkinetworksign</command><ts></ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>pdf</attribute></file><pdf><cood>10</cood></pdf><data>eA==</data></request>", "PE-06")]
        [InlineData("<request><command>pkinetworksign</command><ts></ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>pdf</attribute></file><pdf><size>a,b</size></pdf><data>eA==</data></request>", "PE-07")]
        [InlineData("<request><command>pkinetworkenc</command><ts></ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>xml</attribute></file><data>eA==</data></request>", "PE-08")]
        [InlineData("<request><command>pkinetworksign</command><ts>2001-01-01T00:00:00+00:00</ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>xml</attribute></file><data>eA==</data></request>", "PE-10")]
        [InlineData("<request><command>pkinetworksign</command><ts>yesterday</ts><txn>1</txn><certificate><attribute name='TC'>SG</attribute></certificate><file><attribute name='type'>xml</attribute></file><data>eA==</data></request>", "PE-11")]
        [InlineData("<request><command>pkinetworksign</command><ts></ts><txn>1</txn><certificate><attribute name='CN'>x</attribute></certificate><file><attribute name='type'>xml</attribute></file><data>eA==</data></request>", "PE-02")]
        public void RequestChecksAnswerWithTheirCodes(string request, string code)
        {
            var answer = Send(request);
            // Every faulty request must answer "failed"; the code tells which check stopped it.
            Assert.Equal("failed", answer.status);
            Assert.Equal(code, answer.code);
        }
    }
}
