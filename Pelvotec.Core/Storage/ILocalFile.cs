/*
 * Boolean file writes; callers treat a false CreateNew as the mark already checked.
 */
namespace Pelvotec.Core.Storage;

public interface ILocalFile
{
    bool Replace(byte[] content);
    bool CreateNew(byte[] content);
}
