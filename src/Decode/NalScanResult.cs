/*
 * Plain mutable struct: two flags and three byte arrays that stay null until set.
 */
namespace StreamMixDisplay.Decode;

public struct NalScanResult
{
    public bool HasVcl;
    public bool IsIdr;
    public byte[]? Vps;
    public byte[]? Sps;
    public byte[]? Pps;
}
