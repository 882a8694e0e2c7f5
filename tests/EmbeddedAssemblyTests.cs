/*
 * Loads the embedded Newtonsoft.Json assembly by resource name and checks that an unknown resource
 * name throws an Exception whose message names it.
 */
using System;
using Xunit;

namespace TALTEVAN.Tests
{
    public class EmbeddedAssemblyTests
    {
        [Fact]
        public void LoadFindsTheEmbeddedNewtonsoftAndThrowsForAnUnknownName()
        {
            EmbeddedAssembly.Load("TALTEVAN.Newtonsoft.Json.dll", "Newtonsoft.Json.dll");

            Exception e = Assert.Throws<Exception>(() => EmbeddedAssembly.Load("TALTEVAN.Missing.dll", "Missing.dll"));
            Assert.Contains("TALTEVAN.Missing.dll", e.Message);
        }
    }
}
