using System;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace BasicComputeShader
{
    class Program
    {
        static void Main(string[] args)
        {
            //This is the program entry point.
            //Create a device without a swapchain, since we don't need to render anything.
            Device device = new Device(DriverType.Hardware, DeviceCreationFlags.Debug);

            //To get access to the shader variables, we need to create a constant buffer.

            //Create a buffer that we will use as a constant buffer.
            //We fill the buffer with sample values which will passed to the shader.
            BufferDescription cbDesc = new BufferDescription
            {
                BindFlags = BindFlags.ConstantBuffer,
                CpuAccessFlags = CpuAccessFlags.Write,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = 16 * sizeof(float),
                StructureByteStride = sizeof(float),
                Usage = ResourceUsage.Dynamic
            };

            // Constant buffer sizes must be a multiple of 16 bytes; 16 floats give 64 bytes, which
            // meets that.
            Buffer constBuffer = new Buffer(device, cbDesc);

            // WriteDiscard is allowed because the buffer is Dynamic with CPU write access; it
            // hands back fresh memory, so all 64 bytes are written here.
            var data = device.ImmediateContext.MapSubresource(constBuffer, MapMode.WriteDiscard, MapFlags.None);
            // Writes 1.0 through 16.0, sixteen 4-byte floats filling the 64-byte buffer exactly;
            // writing more would run past the mapped region.
            for (int i = 1; i <= 16; ++i)
                data.Data.Write((float) i);
            device.ImmediateContext.UnmapSubresource(constBuffer, 0);

            //Next we need an output buffer for the results of a computation.

            //The GPU can write such a buffer, but it can not be accessed by the CPU.
            //So we need to create another buffer to copy the results.

            //Create a buffer which is only usable as a destination in a copy operation.
            //Such a buffer can be mapped to the host and accessed by the CPU.
            BufferDescription desc = new BufferDescription
            {
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.StructuredBuffer,
                SizeInBytes = 16 * sizeof(float),
                StructureByteStride = sizeof(float),
                Usage = ResourceUsage.Staging
            };

            // Staging is the only usage the CPU can map for reading, so results reach the host
            // only through this copy target.
            Buffer resultBuffer = new Buffer(device, desc);

            //Create a buffer to write the results of the computation in the shader.
            BufferDescription outputDesc = new BufferDescription
            {
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                OptionFlags = ResourceOptionFlags.StructuredBuffer,
                SizeInBytes = 16 * sizeof(float),
                StructureByteStride = sizeof(float),
                Usage = ResourceUsage.Default
            };

            // Default usage with UnorderedAccess is what lets the shader write it; the CPU cannot
            // map it.
            Buffer outputBuffer = new Buffer(device, outputDesc);

            //Compute shaders access buffers through views only.
            UnorderedAccessViewDescription viewDescription = new UnorderedAccessViewDescription
            {
                ElementCount = 16,
                Format = Format.Unknown,
                Dimension = UnorderedAccessViewDimension.Buffer
            };

            // Format must be Unknown for a structured buffer, and 16 elements times the 4-byte
            // stride covers the whole buffer.
            UnorderedAccessView resultView = new UnorderedAccessView(device, outputBuffer, viewDescription);

            //Compile our compute shader.
            ShaderBytecode computeBytecode = ShaderBytecode.CompileFromFile("BasicComputeShader.hlsl", "main", "cs_4_0", ShaderFlags.None, EffectFlags.None);
            ComputeShader computeShader = new ComputeShader(device, computeBytecode);

            //Set the shader of the device.
            device.ImmediateContext.ComputeShader.Set(computeShader);

            //Set the output view and the constant buffer.
            device.ImmediateContext.ComputeShader.SetUnorderedAccessView(resultView, 0);
            // Slot 0 here and for the view must match the registers the shader declares.
            device.ImmediateContext.ComputeShader.SetConstantBuffer(constBuffer, 0);

            //Dispatch the compute shader.
            device.ImmediateContext.Dispatch(1, 1, 1);

            //Copy the output to the host-accessible buffer.
            device.ImmediateContext.CopyResource(outputBuffer, resultBuffer);

            // Map with Read blocks until the copy and the dispatch before it have finished on the
            // GPU, so the values read below are final.
            var stream = device.ImmediateContext.MapSubresource(resultBuffer, MapMode.Read, MapFlags.None);
            Console.Write("Results:");
            // Reads exactly the 16 floats the output buffer holds.
            for (int i = 0; i < 16; ++i)
            {
                Console.Write(" {0}", stream.Data.Read<float>());
            }
            device.ImmediateContext.UnmapSubresource(resultBuffer, 0);

            //Dispose of all our resources.
            Console.WriteLine();

            // Release order runs opposite to creation, with the device freed last.
            computeShader.Dispose();
            resultView.Dispose();
            outputBuffer.Dispose();
            resultBuffer.Dispose();
            constBuffer.Dispose();
            device.Dispose();
        }
    }
}
