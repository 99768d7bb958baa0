namespace TELVIBEX.Occt;

using System.Collections.Generic;

public interface IByteSequence : IEnumerable<byte>
{
    /// <summary>
    /// Method which returns value of the element at the given position for the array with integer indices. 
    /// </summary>
    /// <param name="theIndex">Array index.</param>
    public byte Value(int theIndex);
}
