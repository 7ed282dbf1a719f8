namespace BraraTec.Achievements.Rcheevos;

internal enum RcOperator : byte
{
    /// <summary>
    /// Comparison operators come before None and arithmetic or accumulator operators after it, so
    /// the split is positional.
    /// </summary>
    Eq, // Equals (=)
    Lt, // Less than (<)
    Le, // Less than or equal (<=)
    Gt, // Greater than >
    Ge, // Greater than or equal (>=)
    Ne, // Not eqaual to (!=)
    None, // No comparator

    Mult, // Multiply: M * N
    Div, // Divide: M / N
    And, // Binary AND: M & N
    Xor, // Binary XOR: M ^ N
    Mod, // Modulo: M % N
    Add, // Add: M + N
    Sub, // Subtract: M - N
    /// <summary>
    /// Order of operands is reversed relative to Sub.
    /// </summary>
    SubParent, // Subtract (reversed): N - M
    AddAccumulator, // Adds the Left value to the accumulator for generating the Right value
    SubAccumulator, // Subtracts the Left value from the accumulator for generating the Right value
    /// <summary>
    /// Left supplies an address that is read for the value, rather than being used as a value
    /// itself.
    /// </summary>
    IndirectRead, // Reads a value from the memory address specified by Left for generating the value in the Right
}
