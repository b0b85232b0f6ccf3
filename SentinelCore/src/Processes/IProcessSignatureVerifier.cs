/*
 * Abstracts checking the code signature of the file at a path.
 */
namespace Sentinel.Core.Processes;

public interface IProcessSignatureVerifier
{
    ProcessSignatureResult Verify(string path);
}
