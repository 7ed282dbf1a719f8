using BraraTec.Core;

namespace BraraTec.Cpu;

/// <summary>
/// Host side of the guest OS's fixed-point math SWIs (comment 0x50000 + n). Arguments arrive in
/// R0-R3 as the procedure call standard passes them, and a scalar result goes back in R0. Values
/// are signed 16.16 words in RAM; a 3x3 or 4x4 matrix is stored row by row, and every vector
/// product is dest = vec x mat, so dest[j] = sum over i of vec[i] * mat[i][j]. The object-list and
/// divide-by-Z forms, other comments, and pointers outside RAM return false, and the SWI vector
/// runs the guest's own code.
/// </summary>
internal static class ArmSwiHle
{
    private const uint MathSwi = 0x50000;

    public static bool TryExecute(uint instruction, uint[] user, IRam ram)
    {
        uint function = (instruction & 0xFFFFFF) - MathSwi;
        uint r0 = user[0], r1 = user[1], r2 = user[2], r3 = user[3];
        switch (function)
        {
            case 0: return MulVecMat(ram, r0, r1, r2, 3, 1);           // 3-vector x 3x3 matrix (dest, vec, mat)
            case 1: return MulVecMat(ram, r0, r1, r2, 3, 3);           // 3x3 x 3x3 matrix (dest, src1, src2)
            case 2: return MulVecMat(ram, r0, r1, r2, 3, (int)r3);     // count 3-vectors x 3x3 matrix (dest, src, mat, count)
            case 5: return MulMany(ram, r0, r1, r2, (int)r3, false);   // element-wise products (dest, src1, src2, count)
            case 6: return MulMany(ram, r0, r1, r2, (int)r3, true);    // products with one scalar (dest, src, scalar, count)
            case 7: return MulVecMat(ram, r0, r1, r2, 4, 1);           // 4-vector x 4x4 matrix (dest, vec, mat)
            case 8: return MulVecMat(ram, r0, r1, r2, 4, 4);           // 4x4 x 4x4 matrix (dest, src1, src2)
            case 9: return MulVecMat(ram, r0, r1, r2, 4, (int)r3);     // count 4-vectors x 4x4 matrix (dest, src, mat, count)
            case 12: return Dot(ram, user, r0, r1, 3);                 // 3-vector dot product (v1, v2)
            case 13: return Dot(ram, user, r0, r1, 4);                 // 4-vector dot product (v1, v2)
            case 14: return Cross(ram, r0, r1, r2);                    // 3-vector cross product (dest, v1, v2)
            case 15: return Abs(ram, user, r0, 3);                     // 3-vector length (vec)
            case 16: return Abs(ram, user, r0, 4);                     // 4-vector length (vec)
            default: return false;
        }
    }

    /// <summary>Multiplies count row vectors of size n by an n x n matrix; a matrix product is n rows.</summary>
    private static bool MulVecMat(IRam ram, uint dest, uint src, uint mat, int n, int count)
    {
        if (count < 0 || !InRam(ram, dest, count * n) || !InRam(ram, src, count * n) || !InRam(ram, mat, n * n))
            return false;
        // Matrix and each source row are read before anything is written, so dest may alias them.
        var m = new int[n * n];
        for (int i = 0; i < m.Length; i++) m[i] = Read(ram, mat, i);
        Span<int> row = stackalloc int[4];
        for (int v = 0; v < count; v++)
        {
            for (int i = 0; i < n; i++) row[i] = Read(ram, src, v * n + i);
            for (int j = 0; j < n; j++)
            {
                long sum = 0;
                for (int i = 0; i < n; i++) sum += (long)row[i] * m[i * n + j];
                ram.Write32(dest + (uint)((v * n + j) * 4), (uint)(sum >> 16));
            }
        }
        return true;
    }

    private static bool MulMany(IRam ram, uint dest, uint src1, uint src2, int count, bool scalar)
    {
        if (count < 0 || !InRam(ram, dest, count) || !InRam(ram, src1, count) || (!scalar && !InRam(ram, src2, count)))
            return false;
        for (int i = 0; i < count; i++)
        {
            long factor = scalar ? (int)src2 : Read(ram, src2, i);
            ram.Write32(dest + (uint)(i * 4), (uint)((Read(ram, src1, i) * factor) >> 16));
        }
        return true;
    }

    private static bool Dot(IRam ram, uint[] user, uint v1, uint v2, int n)
    {
        if (!InRam(ram, v1, n) || !InRam(ram, v2, n))
            return false;
        long sum = 0;
        for (int i = 0; i < n; i++) sum += (long)Read(ram, v1, i) * Read(ram, v2, i);
        user[0] = (uint)(sum >> 16);
        return true;
    }

    private static bool Cross(IRam ram, uint dest, uint v1, uint v2)
    {
        if (!InRam(ram, dest, 3) || !InRam(ram, v1, 3) || !InRam(ram, v2, 3))
            return false;
        long x1 = Read(ram, v1, 0), y1 = Read(ram, v1, 1), z1 = Read(ram, v1, 2);
        long x2 = Read(ram, v2, 0), y2 = Read(ram, v2, 1), z2 = Read(ram, v2, 2);
        ram.Write32(dest, (uint)((y1 * z2 - z1 * y2) >> 16));
        ram.Write32(dest + 4, (uint)((z1 * x2 - x1 * z2) >> 16));
        ram.Write32(dest + 8, (uint)((x1 * y2 - y1 * x2) >> 16));
        return true;
    }

    /// <summary>The square root of a sum of 32.32 squares is already 16.16.</summary>
    private static bool Abs(IRam ram, uint[] user, uint vec, int n)
    {
        if (!InRam(ram, vec, n))
            return false;
        double sum = 0;
        for (int i = 0; i < n; i++) sum += (double)Read(ram, vec, i) * Read(ram, vec, i);
        user[0] = (uint)Math.Sqrt(sum);
        return true;
    }

    private static int Read(IRam ram, uint address, int index) => (int)ram.Read32(address + (uint)(index * 4));

    /// <summary>Word-aligned and inside RAM, with the boot overlay off so RAM is what the ARM sees.</summary>
    private static bool InRam(IRam ram, uint address, int words) =>
        !ram.RomOverlay && (address & 3) == 0 && address + (ulong)words * 4 <= (ulong)ram.Size;
}
