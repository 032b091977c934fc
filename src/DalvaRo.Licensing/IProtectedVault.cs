/*
 * Stores, returns (or null) and erases one opaque byte blob.
 */
namespace DalvaRo.Licensing;

public interface IProtectedVault
{
    byte[]? Read();
    void Write(byte[] data);
    void Forget();
}
