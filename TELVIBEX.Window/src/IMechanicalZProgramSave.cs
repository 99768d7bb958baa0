/*
 * A disposable save operation that is finished by an explicit Commit call.
 */
using System;

namespace TELVIBEX.Window
{
    internal interface IMechanicalZProgramSave : IDisposable
    {
        void Commit();
    }
}
