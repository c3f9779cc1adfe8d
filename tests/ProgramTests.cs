using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace BasicComputeShader.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void PrintsWhatTheShaderComputes()
        {
            // Starts Program.Main in the test's folder, which holds the shader beside the program.
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Assembly.Load("BasicComputeShader").EntryPoint.Invoke(null, new object[] { new string[0] });
            Assert.Equal("Results: 2 4 6 8 10 12 14 16 18 20 22 24 26 28 30 32" + Environment.NewLine, output.ToString());
        }
    }
}
