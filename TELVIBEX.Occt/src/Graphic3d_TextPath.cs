namespace TELVIBEX.Occt
{
    /// <summary>
    /// UP is 0. LEFT and RIGHT swap the base and up axes relative to UP and DOWN.
    /// </summary>
    public enum Graphic3d_TextPath : int
    {
        /// <summary>	Default - base direction is (1, 0, 0), up (0, 1, 0), normal (0, 0, -1)</summary>
        UP = 0,
        /// <summary>base direction is (-1, 0, 0), up (0, 1, 0), normal (0, 0, -1)</summary>
        DOWN = 1,
        /// <summary>base direction is (0, 1, 0), up (1, 0, 0), normal (0, 0, -1) </summary>
        LEFT = 2,
        /// <summary>base direction is (0,-1, 0), up (1, 0, 0), normal (0, 0, -1)</summary>
        RIGHT = 3,
    }
}
