using System.IO;
using AcadHost;
using Xunit;

namespace SolreDor.Tests
{
    [Collection("process-wide state")]
    public class HostTests
    {
        [Fact]
        public void Typed_commands_draw_list_and_report_unknown_ones()
        {
            var output = new StringWriter();
            Host.Run(new string[0], new StringReader("PLINE\n0,0\n100,0\n\nNOSUCH\n_LIST\nB\nQUIT\n"), output);
            string text = output.ToString();
            Assert.Contains("Unknown command \"NOSUCH\"", text);
            Assert.Contains("Polyline  Handle = B", text);
            Assert.Contains("Length = 100  Vertices: (0,0) (100,0)", text);
        }
    }
}
