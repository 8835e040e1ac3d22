/*
 * Byte-stream port abstraction that reads raw bytes into a caller buffer but writes whole Cmd
 * objects.
 */
namespace Mivanix.EslControl
{
    internal interface IClientPortComm
    {
        int BytesToRead();

        void Close();

        void Flush();

        string GetName();

        bool IsOpen();

        void Open();

        int Read(byte[] buffer, int offset, int count);

        int Write(Cmd cmd);
    }
}
