using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Xunit;

namespace GalneVio.Tests
{
    public class HostTests
    {
        [Fact]
        public void PluginLoadsWithoutErrors()
        {
            var server = Host.Server;
            Assert.Empty(server.LoadingExceptions);
            Assert.Contains(server.Libraries, l => l.Name == "GalneVio");
        }
    }
}
