// Memory workload: b0.x = element count, b0.y = stride between the element read and the one written;
// 4096 groups x 256 threads cover the 1 M-element buffer.
cbuffer Params : register(b0) { uint ElementCount; uint Stride; uint2 Padding; };
RWStructuredBuffer<float4> Data : register(u0);

[numthreads(256, 1, 1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    uint index = id.x % ElementCount;
    Data[index] = Data[(index * Stride) % ElementCount] * 0.5f + 1.0f;
}
