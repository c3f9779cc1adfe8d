// Stand-in for SlimDX, which needs Windows and a graphics card: buffers are bytes in memory, and
// Dispatch runs the compute shader's statements on the CPU, once per thread, with DynamicExpresso.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DynamicExpresso;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;

namespace SlimDX
{
    public class DataBox
    {
        public DataStream Data;
    }

    // Writes and reads values one after another over a buffer's bytes.
    public class DataStream
    {
        internal Memory<byte> Bytes;

        public void Write<T>(T value) where T : struct
        {
            MemoryMarshal.Write(Bytes.Span, in value);
            Bytes = Bytes.Slice(Unsafe.SizeOf<T>());
        }

        public T Read<T>() where T : struct
        {
            T value = MemoryMarshal.Read<T>(Bytes.Span);
            Bytes = Bytes.Slice(Unsafe.SizeOf<T>());
            return value;
        }
    }
}

namespace SlimDX.DXGI
{
    public enum Format { Unknown }
}

namespace SlimDX.D3DCompiler
{
    public enum ShaderFlags { None }
    public enum EffectFlags { None }

    public class ShaderBytecode
    {
        internal string Source;
        internal Match Main;
        /// <summary>
        /// Unlike the real compiler, this finds the entry point by pattern matching instead of
        /// compiling HLSL, and the profile and both flag sets are ignored.
        /// </summary>
        public static ShaderBytecode CompileFromFile(string fileName, string entryPoint, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags)
        {
            // A missing file throws FileNotFoundException, which names it.
            ShaderBytecode code = new ShaderBytecode { Source = File.ReadAllText(fileName) };
            code.Main = Regex.Match(code.Source, @"\[numthreads\((\d+),\s*(\d+),\s*(\d+)\)\]\s*void\s+" + entryPoint + @"\s*\(\s*uint3\s+(\w+)\s*:\s*SV_DispatchThreadID\s*\)\s*\{([^}]*)\}");
            if (!code.Main.Success)
                throw new InvalidDataException("No compute shader entry point " + entryPoint + " in " + fileName);
            return code;
        }
    }
}

namespace SlimDX.Direct3D11
{
    public enum DriverType { Hardware }
    public enum DeviceCreationFlags { Debug }
    public enum BindFlags { None, ConstantBuffer, ShaderResource, UnorderedAccess = 4 }
    public enum CpuAccessFlags { Write, Read }
    public enum ResourceOptionFlags { None, StructuredBuffer }
    public enum ResourceUsage { Default, Dynamic, Staging }
    public enum MapMode { Read, WriteDiscard }
    public enum MapFlags { None }
    public enum UnorderedAccessViewDimension { Buffer }

    public class Device
    {
        public DeviceContext ImmediateContext = new DeviceContext();
        /// <summary>
        /// Creates no device: the driver type and flags are ignored, so this never fails the way
        /// creating a Direct3D 11 device can.
        /// </summary>
        public Device(DriverType driverType, DeviceCreationFlags flags) { }
        public void Dispose() { }
    }

    public class BufferDescription
    {
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public int SizeInBytes;
        public int StructureByteStride;
        public ResourceUsage Usage;
    }

    public class Buffer
    {
        internal byte[] Bytes;
        /// <summary>
        /// Only SizeInBytes is used, and the bind flags, usage, CPU access and stride are ignored,
        /// so no description is rejected as Direct3D 11 would reject an invalid one.
        /// </summary>
        public Buffer(Device device, BufferDescription description) { Bytes = new byte[description.SizeInBytes]; }
        public void Dispose() { }
    }

    public class UnorderedAccessViewDescription
    {
        public int ElementCount;
        public Format Format;
        public UnorderedAccessViewDimension Dimension;
    }

    public class UnorderedAccessView
    {
        internal Buffer Buffer;
        public UnorderedAccessView(Device device, Buffer buffer, UnorderedAccessViewDescription description) { Buffer = buffer; }
        public void Dispose() { }
    }

    public class ComputeShader
    {
        internal ShaderBytecode Bytecode;
        public ComputeShader(Device device, ShaderBytecode bytecode) { Bytecode = bytecode; }
        public void Dispose() { }
    }

    public class ComputeShaderStage
    {
        internal ComputeShader Shader;
        internal Buffer[] ConstantBuffers = new Buffer[14];
        internal UnorderedAccessView[] Views = new UnorderedAccessView[8];
        public void Set(ComputeShader shader) { Shader = shader; }
        public void SetConstantBuffer(Buffer buffer, int slot) { ConstantBuffers[slot] = buffer; }
        public void SetUnorderedAccessView(UnorderedAccessView view, int slot) { Views[slot] = view; }
    }

    public class DeviceContext
    {
        public ComputeShaderStage ComputeShader = new ComputeShaderStage();

        public DataBox MapSubresource(Buffer resource, MapMode mode, MapFlags flags)
        {
            // Hands back the buffer's own bytes whatever the mode or usage, so writes land at once
            // and UnmapSubresource does nothing; Direct3D 11 maps only resources created with
            // matching CPU access.
            return new DataBox { Data = new DataStream { Bytes = resource.Bytes } };
        }

        public void UnmapSubresource(Buffer resource, int subresource) { }

        public void CopyResource(Buffer source, Buffer destination)
        {
            source.Bytes.CopyTo(destination.Bytes, 0);
        }

        public void Dispatch(int x, int y, int z)
        {
            ShaderBytecode code = ComputeShader.Shader.Bytecode;
            Interpreter interpreter = new Interpreter();
            // The cbuffer's float4 array reads the constant buffer at its register, a float4 to 16 bytes.
            Match constants = Regex.Match(code.Source, @"register\(b(\d+)\)\s*\{\s*float4\s+(\w+)");
            byte[] bytes = ComputeShader.ConstantBuffers[int.Parse(constants.Groups[1].Value)].Bytes;
            interpreter.SetVariable(constants.Groups[2].Value, MemoryMarshal.Cast<byte, float>(bytes).ToArray().Chunk(4).ToArray());
            // The RWStructuredBuffer is read from and written back to the buffer behind the view at its register.
            Match output = Regex.Match(code.Source, @"RWStructuredBuffer<float>\s+(\w+)\s*:\s*register\(u(\d+)\)");
            bytes = ComputeShader.Views[int.Parse(output.Groups[2].Value)].Buffer.Bytes;
            float[] values = MemoryMarshal.Cast<byte, float>(bytes).ToArray();
            interpreter.SetVariable(output.Groups[1].Value, values);

            // The statements are parsed once; the thread id has int components, so that it can index arrays.
            GroupCollection main = code.Main.Groups;
            Parameter id = new Parameter(main[4].Value, new { x = 0, y = 0, z = 0 }.GetType());
            Lambda[] statements = main[5].Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(statement => interpreter.Parse(statement, id)).ToArray();
            for (int k = 0; k < z * int.Parse(main[3].Value); ++k)
                for (int j = 0; j < y * int.Parse(main[2].Value); ++j)
                    for (int i = 0; i < x * int.Parse(main[1].Value); ++i)
                        foreach (Lambda statement in statements)
                            statement.Invoke(new { x = i, y = j, z = k });

            MemoryMarshal.AsBytes(values.AsSpan()).CopyTo(bytes);
        }
    }
}
