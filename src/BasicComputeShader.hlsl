// The 16 floats the program writes: four float4 fill the 64-byte constant buffer without padding.
cbuffer Constants : register(b0)
{
    float4 input[4];
};

RWStructuredBuffer<float> output : register(u0);

[numthreads(16, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    output[id.x] = input[id.x / 4][id.x % 4] * 2;
}
