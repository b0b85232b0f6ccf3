// Core workload: arithmetic only. b0.x = iteration count; 4 groups x 256 threads = the 1024-entry result buffer.
cbuffer Params : register(b0) { uint Iterations; uint3 Padding; };
RWStructuredBuffer<uint> Result : register(u0);

[numthreads(256, 1, 1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    uint value = id.x;
    for (uint i = 0; i < Iterations; i++) value = value * 1664525u + 1013904223u;
    Result[id.x] = value;
}
