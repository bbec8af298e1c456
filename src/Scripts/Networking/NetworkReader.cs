/*
 * Reads values back in the order NetworkWriter wrote them, consuming bytes from the front of a
 * queue; Length is the count of bytes left.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

public class NetworkReader {
    Queue<byte> data;
    public int Length { get { return data.Count; } }
    public byte[] Data { get { return data.ToArray(); } }

    public NetworkReader (byte[] data) {
        this.data = new Queue<byte>(data);
    }

    public int ReadInt32 () {
        return BitConverter.ToInt32(Dequeue(sizeof(int)), 0);
    }

    public float ReadFloat () {
        return BitConverter.ToSingle(Dequeue(sizeof(float)), 0);
    }

    public Vector3 ReadVector3 () {        
        // C# evaluates arguments left to right, so x, y and z are read in that order.
        return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
    }

    public string ReadString () {
        int stringLength = ReadInt32();
        // A negative or too-large length is clamped to the remaining bytes.
        if(stringLength < 0 || stringLength > Length) {
            Debug.Log("Out of bytes!");
            stringLength = Length;
        }
        return System.Text.Encoding.UTF8.GetString(Dequeue(stringLength));
    }

    private byte[] Dequeue(int range) {
        byte[] data = new byte[range];
        
        for (int x = 0; x < range; x++) {
            // Running out leaves the rest of the array zero, so a short read yields zero-padded
            // bytes.
            if(this.data.Count < 1) {
                Debug.Log("Out of bytes!");
                break;
            }
            else {
                data[x] = this.data.Dequeue();
            }
        }

        return data;
    }
}
