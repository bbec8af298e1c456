/*
 * Builds a datagram by appending values as bytes: ints and floats as four bytes in the platform's
 * byte order, strings as a four-byte length followed by UTF-8 bytes. The WriteDatagram helpers lay
 * out the messages that Server and Client read, with header 1 for connection and 0 for disconnect.
 */
using System.Collections.Generic;
using UnityEngine;

public class NetworkWriter {
    List<byte> data;

    public NetworkWriter () {
        this.data = new List<byte>();
    }

    public void Clear () {
        this.data.Clear();
    }

    public void Write (int data) {
        this.data.AddRange(System.BitConverter.GetBytes(data));
    }

    public void Write (float data) {
        this.data.AddRange(System.BitConverter.GetBytes(data));
    }

    public void Write (char data) {
        this.data.AddRange(System.BitConverter.GetBytes(data));
    }

    public void Write (string data) {
        byte[] byteData = System.Text.Encoding.UTF8.GetBytes(data);
        // For "hi" this appends the length 2 in four bytes, then the two text bytes, six bytes in
        // all.
        Write(byteData.Length);
        this.data.AddRange(byteData);
    }

    public void Write (Vector3 data) {
        Write(data.x);
        Write(data.y);
        Write(data.z);
    }

    public byte[] AsArray () {
        return data.ToArray();
    }




    public void WriteDatagram_ServerConnectionMessage (int id, string name) {
        Write(1);
        Write(id);
        Write(name);
    }

    public void WriteDatagram_ClientConnectionMessage (string name) {
        Write(1);
        Write(name);
    }

    public void WriteDatagram_ClientDisconnect () {
        Write(0);
    }

    public void WriteDatagram_ServerDisconnect (int id) {
        Write(0);
        Write(id);
    }

    public void WriteDatagram_ServerDisconnect () {
        Write(0);
        // 100 is the host's id, which clients treat as the whole room closing.
        Write(100);
    }
}
