/*
 * Contract for getting a byte buffer of a requested size and handing it back.
 */
namespace AdbByClr.BufferPoolService
{
    public interface IBufferPoolService
    {
        byte[] GetBuffer(int bufferSize);

        void ReturnBuffer(byte[] buffer);
    }
}
