/// <summary>
/// Declares an assembly-internal delegate type for callbacks that take no arguments and return
/// nothing.
/// </summary>
internal delegate void MyCallback();
