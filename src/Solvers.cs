/*
 * Integrates an implicit system of n equations f(z, px, t) = 0, where px holds the time
 * derivatives of the first m unknowns in z. Each step is an implicit step solved by Newton
 * iteration, with automatic control of step size and formula. manzhuk drives the process: it lays
 * out the static array ar by offsets, calls fct for residuals and the Jacobians rj1 and rj2, and
 * calls fout after every accepted step. The one-stage formulas use dlur, which factors and solves
 * in a single call. The two-stage formula calls dlur1 to factor a 2n by 2n block matrix in place,
 * then dpoh with the same offsets to solve it; the counters in ip reach both callbacks.
 */
using System;
namespace SADEL {
    public class Solvers {
        /// <summary>
        /// Workspace, 1-based, shared by every method and every call. manzhuk splits it into
        /// regions by the offsets n0..n35 and zeroes the first 2nm + 4n² + 15n + 18m + 4 entries,
        /// which is exactly where that layout ends. That count must stay inside 50000 entries: n =
        /// m = 50 needs 16654, while n = m = 100 would need 63304. Entries 1 to 3 receive the three
        /// error measures of the latest step.
        /// </summary>
        static double[] ar = new double[50000];
        static double fabs(double x) { return Math.Abs(x); }
        static double sqrt(double x) { return Math.Sqrt(x); }
        /// <summary>
        /// fct takes z and px at time t with current step h. The solver reads f back as the
        /// residual, rj1[i*n+j] (j up to m) as the matrix that multiplies the px correction, and
        /// rj2[i*n+j] as the one that multiplies the z correction; both arrays need at least
        /// n*n+n+1 entries. ncon is 0 on the first call, 1 in normal steps and 3 on the perturbed
        /// calls of finite differencing. nbad = 1 marks a failed evaluation; 2 is only tolerated
        /// once h is at most 2·hmn.
        /// </summary>
        public delegate void fctddlg(double[] z, double[] px, double[] f, double[] rj1, double[] rj2
                            , int n, int m, double t, double h, int ncon, ref int nbad, int[] ip, object obj);
        /// <summary>
        /// fout is called with ncon = 0 once the starting state is settled and with ncon = 1 after
        /// every accepted step. tkv is passed by reference and read at the next step start as a
        /// time to land on exactly. manzhuk sets it to 2·tk whenever a Newton attempt begins, so a
        /// value written by fout applies to the step that starts right after that call.
        /// </summary>
        public delegate void outdlg(double[] z, double[] px, int n, int m, double t, double t0, double tk
                            , double h, ref double tkv, int ncon, int[] ip, object obj);
        /// <summary>
        /// Solves J1·dx + J2·dz = b, where the m entries of dx are tied to dz by dx = xr − ah·dz.
        /// Substituting gives (J2 − ah·J1 on the first m columns)·dz = b − J1·xr, and that matrix
        /// is factored. J1 (n×m) is stored column by column at na11 and J2 (n×n) at nj; b is read
        /// at nb, xr copied from nbxp to nxr, dz written to ndz and dx to ndx. nzr holds the
        /// forward vector. J2 is overwritten by its factors, rows of J1 are swapped, and ier
        /// becomes 8 on a pivot below 1e-200.
        /// </summary>
        static void dlur(int n, int m, int na11, int nj, int nb, int nbxp, int ndz, int nzr, int ndx, int nxr
                                , int nip, double[] ar, int[] ip, double ah, ref int ier)
        {
            int i, j, k, l, jp, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11, m12, m13, m14, m15, m16, m17, m18, m19, m20;
            double f, d, zero = 0, tiny = 1.0E-200, h;
            // The permutation starts as the identity; entry k ends up naming the row of b that row
            // k of the factors belongs to.
            for (i = nip + 1; i <= nip + n; i++) ip[i] = i - nip;
            // m1 + jp addresses row jp of J2's last column and m3 + jp row jp of J1's column m.
            // Adding m4 moves an address in J2 to the same row and column in J1.
            m1 = (n - 1) * n + nj;
            m2 = 2 * n;
            m3 = (m - 1) * n + na11;
            m4 = na11 - nj;
            // Column-oriented Doolittle factorization with unit lower L. For column jp it finishes
            // the entries on and below the diagonal, picks the largest as pivot and swaps rows. It
            // then scales the entries below the pivot into multipliers and finishes row jp of U to
            // the right. The ah·J1 term enters each entry only when that entry is finished, so J1
            // is read but never changed except by row swaps.
            for (jp = 1; jp <= n; jp++)
            {
                // Addresses for column jp: m6 is the slot before its top, m7 its diagonal and m5
                // its last entry. m12 is row jp of the next column and m15 row jp of the last
                // column. m8 and m13 are the matching J1 addresses, and m14 is J1's last entry in
                // row jp.
                m5 = jp * n + nj;
                m6 = m5 - n;
                m7 = m6 + jp;
                m8 = m7 + m4;
                m9 = m7 + 1;
                m10 = m6 + 1;
                m11 = m7 - 1;
                m12 = m5 + jp;
                m13 = m12 + m4;
                m14 = m3 + jp;
                m15 = m1 + jp;
                m16 = jp + nj;
                m17 = m16 - 1;
                m18 = m7 - n;
                m19 = m10;
                m20 = na11 + jp;
                d = zero;
                i = jp;
                // Each entry on or below the diagonal subtracts the dot product of its row of L (l
                // moves across columns in steps of n) with column jp of U above the diagonal.
                // While jp ≤ m it also subtracts ah times the matching J1 entry.
                for (j = m7; j <= m5; j++)
                {
                    h = zero;
                    if (jp != 1)
                    {
                        m17 += 1;
                        l = m17;
                        for (k = m10; k <= m11; k++)
                        {
                            h += ar[l] * ar[k];
                            l += n;
                        }
                    }
                    if (jp <= m)
                    {
                        h += ar[m8] * ah;
                        m8++;
                    }
                    ar[j] -= h;
                    f = fabs(ar[j]);
                    // Because the test is <=, ties go to the later row: if rows 2 and 3 both reach
                    // magnitude 0.5, row 3 becomes the pivot. i is the pivot's row number within
                    // the column.
                    if (d <= f) { i = j - m6; d = f; }
                }
                // The last column needs no swap or scaling; its diagonal is tested during back
                // substitution instead.
                if (jp != n)
                {
                    // Whole rows are swapped, including the finished L part and J1 up to column m.
                    // This keeps later dot products, and the J1·xr term of the solve, in the
                    // permuted order recorded in ip.
                    if (i != jp)
                    {
                        l = ip[jp + nip];
                        ip[jp + nip] = ip[i + nip];
                        ip[i + nip] = l;
                        l = i + nj;
                        for (j = m16; j <= m15; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                        l = i + na11;
                        for (j = m20; j <= m14; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                    }
                    for (j = m9; j <= m5; j++)
                    {
                        if (fabs(ar[m7]) < tiny) goto L0;
                        ar[j] /= ar[m7];
                    }
                    // Row jp of U right of the diagonal, one column every n slots. Each entry
                    // subtracts row jp of L times that column of U above row jp, plus ah times
                    // J1's entry, but only up to column m (m13 ≤ m14).
                    for (j = m12; j <= m15; j += n)
                    {
                        h = zero;
                        if (jp != 1)
                        {
                            m19 += n;
                            l = m19;
                            for (k = m16; k <= m18; k += n)
                            {
                                h += ar[k] * ar[l];
                                l++;
                            }
                        }
                        if (m13 <= m14)
                        {
                            h += ar[m13] * ah;
                            m13 += n;
                        }
                        ar[j] -= h;
                    }
                }
            }
            for (k = 1; k <= m; k++) ar[k + nxr] = ar[k + nbxp];
            m4 = nzr + 1;
            // Forward substitution with unit L: y[k] = b[ip[k]] − Σ L[k,j]·y[j] for j < k − Σ
            // J1[k,j]·xr[j] for j ≤ m, stored at nzr. The J1·xr term moves the known part of dx to
            // the right-hand side.
            for (k = 1; k <= n; k++)
            {
                m7 = nb + ip[k + nip];
                h = zero;
                if (k != 1)
                {
                    m9 = k + nj;
                    m3 = n * k - m2 + m9;
                    m6 = nzr + 1;
                    for (j = m9; j <= m3; j += n)
                    {
                        h += ar[j] * ar[m6];
                        m6 += 1;
                    }
                }
                m11 = k + na11;
                for (j = 1; j <= m; j++)
                {
                    h += ar[m11] * ar[j + nxr];
                    m11 += n;
                }
                ar[m4] = ar[m7] - h;
                m4 += 1;
            }
            m4 = ndz + n + 1;
            m5 = nzr + n;
            // Back substitution from the last row up: dz[k] = (y[k] − Σ U[k,j]·dz[j] for j > k) /
            // U[k,k], reading row k of U right to left. Every diagonal is tested here, including
            // the last one that the factor loop skipped.
            for (k = n; k >= 1; k--)
            {
                m4 -= 1;
                h = zero;
                m8 = n * k - n + k + nj;
                if (k != n)
                {
                    m3 = m8 + n;
                    m10 = m1 + k;
                    m6 = ndz + n;
                    for (j = m10; j >= m3; j -= n)
                    {
                        h += ar[j] * ar[m6];
                        m6 -= 1;
                    }
                }
                if (fabs(ar[m8]) < tiny) goto L0;
                ar[m4] = (ar[m5] - h) / ar[m8];
                m5 -= 1;
            }
            // Recovers dx from dz. manzhuk's first formula passes ah = −1/h and xr = −px +
            // (earlier z change)/h. With these values px + dx equals the whole z change over the
            // step divided by h.
            for (k = 1; k <= m; k++) ar[k + ndx] = ar[k + nxr] - ar[k + ndz] * ah;
            return;
            // Every singular-pivot exit lands here; the arrays keep the partial results already
            // written.
            L0: ier = 8;
        }
        /// <summary>
        /// Factors in place the 2n×2n block matrix of the two-stage formula: A11 = J2a −
        /// a11·ah·J1a, A12 = −a12·ah·J1a, A21 = −a21·ah·J1b, A22 = J2b − a22·ah·J1b, with J1 terms
        /// only in the first m columns. J1a sits at na11, J2a at nj, J1b at na22 and J2b at nj1.
        /// The results are L11\U11 at nj, U12 at na12, L21 at na21, the factors L22\U22 of the
        /// Schur complement at nj1, and row permutations at nip and nip1. na12 and na21 must be
        /// zero on entry, because entries are only ever subtracted into them.
        /// </summary>
        static void dlur1(int n, int m, int na11, int nj, int nip, int na22, int nj1, int nip1, int na21, int na12
                                , double[] ar, int[] ip, double a11, double a12, double a21, double a22, double ah
                                , ref int ier)
        {
            int i, j, k, l, jp, m1, m2, m3, m5, m6, m7, m8, m9, m10, m11, m12, m13, m14, m15, m16, m17, m18, m19
                        , m20, m21, m22, m23, m24, m25, m26, mp1, mp2, mp3, mp4, mp5, mp6, mp7;
            double d , f, h;
            double zero = 0, tiny = 1.0E-200;
            // Each diagonal block pivots only within itself, so each has its own permutation,
            // starting as the identity.
            for (i = nip + 1; i <= nip + n; i++) ip[i] = i - nip;
            for (i = nip1 + 1; i <= nip1 + n; i++) ip[i] = i - nip1;
            m1 = (n - 1) * n;
            m3 = (m - 1) * n;
            // First pass: the same steps as dlur for A11, with ah scaled by a11. Two extra jobs
            // are done per column jp: column jp of L21 is built from A21 and divided by U11's
            // pivot, and row jp of U12 is built from A12 with no division, because L11 has a unit
            // diagonal.
            for (jp = 1; jp <= n; jp++)
            {
                m5 = jp * n;
                m6 = (jp - 1) * n;
                m7 = m5 + nj;
                m8 = m7 - n;
                m9 = m8 + jp;
                m10 = m6 + jp + na11;
                m11 = m9 + 1;
                m16 = m8 + 1;
                m12 = m9 - 1;
                m13 = m7 + jp;
                m14 = m5 + jp + na11;
                m15 = m3 + jp + na11;
                m2 = m1 + jp + nj;
                mp7 = jp + nj;
                mp2 = mp7 - 1;
                m17 = m9 - n;
                m18 = m16;
                m19 = jp + na11;
                // m20..m21 span column jp of L21, and mp6 walks down J1b's column jp for it.
                // mp1..m22 span row jp of U12 over m columns, and mp5 walks along J1a's row jp for
                // it.
                m20 = m6 + 1 + na21;
                m21 = m6 + n + na21;
                mp4 = na21;
                mp1 = jp + na12;
                m22 = m3 + jp + na12;
                mp3 = 1 - n + na12;
                mp5 = jp + na11;
                d = zero;
                i = jp;
                for (j = m9; j <= m7; j++)
                {
                    h = zero;
                    if (jp != 1)
                    {
                        mp2 += 1;
                        l = mp2;
                        for (k = m16; k <= m12; k++)
                        {
                            h += ar[l] * ar[k];
                            l += n;
                        }
                    }
                    if (jp <= m)
                    {
                        h += ar[m10] * a11 * ah;
                        m10++;
                    }
                    ar[j] -= h;
                    f = fabs(ar[j]);
                    if (d <= f)
                    {
                        i = j - m8;
                        d = f;
                    }
                }
                mp6 = m6 + 1 + na22;
                // Column jp of L21: each entry subtracts its L21 row times U11's column jp above
                // the diagonal, plus a21·ah·J1b while jp ≤ m. Row swaps of the first block leave
                // L21 alone, since its rows belong to the second block.
                for (j = m20; j <= m21; j++)
                {
                    h = zero;
                    if (jp != 1)
                    {
                        mp4 += 1;
                        l = mp4;
                        for (k = m16; k <= m12; k++)
                        {
                            h += ar[l] * ar[k];
                            l += n;
                        }
                    }
                    if (jp <= m)
                    {
                        h += ar[mp6] * a21 * ah;
                        mp6 += 1;
                    }
                    ar[j] -= h;
                }
                if (jp != n)
                {
                    if (i != jp)
                    {
                        l = ip[jp + nip];
                        ip[jp + nip] = ip[i + nip];
                        ip[i + nip] = l;
                        l = i + nj;
                        for (j = mp7; j <= m2; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                        l = i + na11;
                        for (j = m19; j <= m15; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                    }
                    for (j = m11; j <= m7; j++)
                    {
                        if (fabs(ar[m9]) < tiny) goto L0;
                        ar[j] /= ar[m9];
                    }
                    for (j = m13; j <= m2; j += n)
                    {
                        h = zero;
                        if (jp != 1)
                        {
                            m18 += n;
                            l = m18;
                            for (k = mp7; k <= m17; k += n)
                            {
                                h += ar[k] * ar[l];
                                l += 1;
                            }
                        }
                        if (m14 <= m15)
                        {
                            h += ar[m14] * a11 * ah;
                            m14 += n;
                        }
                        ar[j] -= h;
                    }
                }
                // This division runs even for jp = n, so U11's last pivot is tested here.
                for (j = m20; j <= m21; j++)
                {
                    if (fabs(ar[m9]) < tiny) goto L0;
                    ar[j] /= ar[m9];
                }
                // Row jp of U12, over the m columns where A12 can be nonzero. It reads row jp of
                // J1a after this column's swap, so U12 follows the first block's pivoting without
                // a swap of its own.
                for (j = mp1; j <= m22; j += n)
                {
                    h = zero;
                    if (jp != 1)
                    {
                        mp3 += n;
                        l = mp3;
                        for (k = mp7; k <= m17; k += n)
                        {
                            h += ar[k] * ar[l];
                            l++;
                        }
                    }
                    if (mp5 <= m15)
                    {
                        h += ar[mp5] * a12 * ah;
                        mp5 += n;
                    }
                    ar[j] -= h;
                }
            }
            // Second pass factors the Schur complement A22 − L21·U12 in the same column-wise way.
            // While the column is at most m, each entry also subtracts a22·ah·J1b and the dot
            // product of an L21 row with a U12 column. Past column m U12 stays zero, so those
            // terms are skipped.
            for (jp = 1; jp <= n; jp++)
            {
                m5 = jp * n;
                m6 = (jp - 1) * n;
                m7 = m5 + nj1;
                m8 = m7 - n;
                m9 = m8 + jp;
                m10 = m6 + jp + na22;
                m11 = m9 + 1;
                m16 = m8 + 1;
                m12 = m9 - 1;
                m13 = m7 + jp;
                m14 = m5 + jp + na22;
                m15 = m3 + jp + na22;
                m2 = m1 + nj1 + jp;
                mp7 = jp + nj1;
                mp2 = mp7 - 1;
                m17 = m9 - n;
                m18 = m16;
                m19 = jp + na22;
                m23 = m6 + 1 + na12;
                m24 = m6 + n + na12;
                mp4 = jp - 1 + na21;
                m25 = jp + na21;
                m26 = m1 + jp + na21;
                mp3 = m6 + 1 + na12;
                d = zero;
                i = jp;
                for (j = m9; j <= m7; j++)
                {
                    h = zero;
                    if (jp != 1)
                    {
                        mp2 += 1;
                        l = mp2;
                        for (k = m16; k <= m12; k++)
                        {
                            h += ar[l] * ar[k];
                            l += n;
                        }
                    }
                    if (jp <= m)
                    {
                        h += ar[m10] * a22 * ah;
                        m10 += 1;
                        mp4 += 1;
                        l = mp4;
                        for (k = m23; k <= m24; k++)
                        {
                            h += ar[l] * ar[k];
                            l += n;
                        }
                    }
                    ar[j] -= h;
                    f = fabs(ar[j]);
                    if (d <= f) { i = j - m8; d = f; }
                }
                if (jp != n)
                {
                    // Second-block pivoting swaps rows of J2b's factors, of J1b and of L21
                    // together, because all three belong to that block row.
                    if (i != jp)
                    {
                        l = ip[jp + nip1];
                        ip[jp + nip1] = ip[i + nip1];
                        ip[i + nip1] = l;
                        l = i + nj1;
                        for (j = mp7; j <= m2; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                        l = i + na22;
                        for (j = m19; j <= m15; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                        l = i + na21;
                        for (j = m25; j <= m26; j += n)
                        {
                            h = ar[j];
                            ar[j] = ar[l];
                            ar[l] = h;
                            l += n;
                        }
                    }
                    for (j = m11; j <= m7; j++)
                    {
                        if (fabs(ar[m9]) < tiny) goto L0;
                        ar[j] /= ar[m9];
                    }
                    for (j = m13; j <= m2; j += n)
                    {
                        h = zero;
                        if (jp != 1)
                        {
                            m18 += n;
                            l = m18;
                            for (k = mp7; k <= m17; k += n)
                            {
                                h += ar[k] * ar[l];
                                l += 1;
                            }
                        }
                        if (m14 <= m15)
                        {
                            h += ar[m14] * a22 * ah;
                            m14 += n;
                            mp3 += n;
                            l = mp3;
                            for (k = m25; k <= m26; k += n)
                            {
                                h += ar[k] * ar[l];
                                l += 1;
                            }
                        }
                        ar[j] -= h;
                    }
                }
            }
            return;
            L0: ier = 8;
        }
        /// <summary>
        /// Solves with the factors that dlur1 left, given the same offsets. xr and xr1 are copied
        /// from nbxp and nbxp1. With dx = xr − ah·(a11·dz + a12·dz1) and dx1 = xr1 − ah·(a21·dz +
        /// a22·dz1), the stage systems J1a·dx + J2a·dz = b and J1b·dx1 + J2b·dz1 = b1 reduce to the
        /// block matrix that dlur1 factored. ier becomes 8 on any U diagonal below 1e-200.
        /// </summary>
        static void dpoh(int n, int m, int na11, int nj, int nb, int nbxp, int ndz, int nzr, int ndx, int nxr
                                , int nip, int na22, int nj1, int nb1, int nbxp1, int ndz1, int nzr1, int ndx1, int nxr1
                                , int nip1, int na21, int na12
                         , double[] ar, int[] ip, double a11, double a12, double a21, double a22, double ah, ref int ier)
        {
            int i, j, m1, m2, m3, m4, m6, m7, m8, m9, m10, m12;
            double zero = 0, tiny = 1.0E-200, h;
            m6 = (n - 1) * n;
            m3 = 2 * n;
            for (i = 1; i <= m; i++) ar[i + nxr] = ar[i + nbxp];
            for (i = 1; i <= m; i++) ar[i + nxr1] = ar[i + nbxp1];
            m4 = nzr + 1;
            // First block, forward: the permuted b minus J1a·xr, run through unit L11 as in dlur,
            // stored at nzr.
            for (i = 1; i <= n; i++)
            {
                m8 = nb + ip[i + nip];
                h = zero;
                if (i != 1)
                {
                    m9 = i + nj;
                    m1 = n * i - m3 + m9;
                    m10 = nzr + 1;
                    for (j = m9; j <= m1; j += n)
                    {
                        h += ar[j] * ar[m10];
                        m10++;
                    }
                }
                m12 = i + na11;
                for (j = 1; j <= m; j++)
                {
                    h += ar[m12] * ar[j + nxr];
                    m12 += n;
                }
                ar[m4] = ar[m8] - h;
                m4++;
            }
            m4 = nzr1 + 1;
            // Second block, forward: the same with b1, J1b·xr1 and nip1, and it also subtracts
            // L21·y, so the first block's result feeds the second.
            for (i = 1; i <= n; i++)
            {
                m8 = nb1 + ip[i + nip1];
                h = zero;
                if (i != 1)
                {
                    m9 = i + nj1; m1 = n * i - m3 + m9; m10 = nzr1 + 1;
                    for (j = m9; j <= m1; j += n)
                    {
                        h += ar[j] * ar[m10];
                        m10++;
                    }
                }
                m12 = i + na22;
                for (j = 1; j <= m; j++)
                {
                    h += ar[m12] * ar[j + nxr1];
                    m12 += n;
                }
                m12 = i + na21;
                for (j = 1; j <= n; j++)
                {
                    h += ar[m12] * ar[j + nzr];
                    m12 += n;
                }
                ar[m4] = ar[m8] - h;
                m4++;
            }
            m4 = ndz1 + n + 1;
            m9 = nzr1 + n;
            // U22·dz1 = y1 is solved first, because the first block's back substitution needs dz1.
            for (i = n; i >= 1; i--)
            {
                m4--;
                h = zero;
                m1 = n * i - n + i + nj1;
                if (i != n)
                {
                    m3 = m1 + n;
                    m10 = m6 + nj1 + i;
                    m2 = ndz1 + n;
                    for (j = m10; j >= m3; j -= n)
                    {
                        h += ar[j] * ar[m2];
                        m2--;
                    }
                }
                if (fabs(ar[m1]) < tiny) goto L0;
                ar[m4] = (ar[m9] - h) / ar[m1];
                m9--;
            }
            m4 = ndz + n + 1;
            m7 = nzr + n;
            // U11·dz = y − U12·dz1; U12 contributes only through its m columns.
            for (i = n; i >= 1; i--)
            {
                m4--;
                h = zero;
                m1 = n * i - n + i + nj;
                if (i != n)
                {
                    m3 = m1 + n;
                    m10 = m6 + nj + i;
                    m2 = ndz + n;
                    for (j = m10; j >= m3; j -= n)
                    {
                        h += ar[j] * ar[m2];
                        m2--;
                    }
                }
                m9 = i + na12;
                for (j = 1; j <= m; j++)
                {
                    h += ar[m9] * ar[j + ndz1];
                    m9 += n;
                }
                if (fabs(ar[m1]) < tiny) goto L0;
                ar[m4] = (ar[m7] - h) / ar[m1];
                m7--;
            }
            // With manzhuk's coefficients and ah = 1/h, for example, dx = xr + (2·dz + 0.5·dz1)/h.
            for (i = 1; i <= m; i++)
                ar[i + ndx1] = ar[i + nxr1] - (ar[i + ndz] * a21 + ar[i + ndz1] * a22) * ah;
            for (i = 1; i <= m; i++)
                ar[i + ndx] = ar[i + nxr] - (ar[i + ndz] * a11 + ar[i + ndz1] * a12) * ah;
            return;
            L0: ier = 8;
        }
        /// <summary>
        /// Integrates the implicit system from t0 to tk with step bounds hmn..hmx and accuracy eps.
        /// nm selects the formula: 1 to 3 fix it, and 4 lets the error tests switch between the
        /// second and third formulas. ncon 0 or 2 is a fresh start, where 2 keeps the caller's z
        /// and px as given. Entering with ier = -1 requests finite-difference Jacobians. On return
        /// ier is 0 for success, 1 to 6 for a rejected argument, 7 for a step that failed at the
        /// minimum step, or 8 for a singular matrix. Any nonzero ier makes fout receive ncon = -1.
        /// </summary>
        static public void manzhuk(double[] z, double[] px, double[] z1, double[] xp1, double[] f, double[] rj1, double[] rj2
                                , double t, double t0, double tk, double h, double hmn, double hmx, double eps, ref double tkv
                                , int n, int m, int nm, int ncon, ref int nbad, ref int ier, int[] ip, fctddlg fct, outdlg fout, object obj)
        {
            // Labels route control: startup (L0, L1), step setup (L2, L3, L4), Newton loops for
            // one stage (L19) and two stages (L15), and acceptance (L13 for mode 0; L7 then L9 or
            // L12 for modes 1 and 2). After those come the step bookkeeping (L14), failure
            // handling (L22 to L28), halving (L30) and exit (L32). mode picks the formula of the
            // current attempt; retMode records which formula a sign-flip re-solve must return to.
            int i = 0, j = 0, k = 0, k1 = 0;
            int n0 = 0, n1 = 0, n2 = 0, n3 = 0, n4 = 0, n5 = 0, n6 = 0, n7 = 0, n8 = 0, n9 = 0, n10 = 0, n11 = 0;
            int n12 = 0, n13 = 0, n14 = 0, n15 = 0, n16 = 0, n17 = 0, n18 = 0, n19 = 0, n20 = 0, n21 = 0, n22 = 0, n23 = 0;
            int n24 = 0, n25 = 0, n26 = 0, n27 = 0, n28 = 0, n29 = 0, n30 = 0, n31 = 0, n32 = 0, n33 = 0, n34 = 0, n35 = 0;
            int ni1 = 0, ni2 = 0, ni3 = 0;
            int l1 = 0, l2 = 0, l3 = 0, l4 = 0, atOutput = 0, atEnd = 0, mode = 0, startup = 0, retMode = 0, stepKind = 0;
            int slowConv = 0, slowCount = 0, signFlip = 0, forced = 0, s1 = 0, s2 = 0, sg1 = 0, sg2 = 0, sg3 = 0;
            int call = 0, savedIter = 0, numJac = 0;
            double tStart = 0, hPart = 0, hPrev = 0, tTol = 0, hLast = 0, coef = 0, tMid = 0, hNew = 0;
            double resMax = 0, resMax0 = 0, corrMax = 0, corrPrev = 0, fResMax = 0, fResPrev = 0;
            double r1 = 0, r2 = 0, r3 = 0, r4 = 0, r5 = 0, r6 = 0, r7 = 0, r8 = 0, r9 = 0, r10 = 0, r11 = 0, r12 = 0, r13 = 0, r14 = 0;
            double y0 = 0, y1 = 0, y2 = 0, y3 = 0, e1 = 0, e2 = 0, e3 = 0, yMid = 0, yEnd = 0;
            double h0 = 0, h1 = 0, h2 = 0, h3 = 0, h4 = 0, hHalf1 = 0, hHalf2 = 0;
            double tol = 0, tol4 = 0, tol8 = 0, tol16 = 0, tol32 = 0, tol64 = 0, tol128 = 0;
            double err1 = 0, err2 = 0, err3 = 0, w = 0, w1 = 0, w2 = 0, w3 = 0, w4 = 0;
            double fRatio = 0, resRatio = 0, corrChange = 0, corrRatio = 0;
            double c1 = 0, c2 = 0, c3 = 0, c4 = 0, c5 = 0, c6 = 0, c7 = 0, c8 = 0, c9 = 0, c10 = 0;
            double c11 = 0, c12 = 0, c13 = 0, c14 = 0, c15 = 0;
            double epsMach = 0, epsRoot = 0, delta = 0;
            double zero = 0.0;
            double one = 1.0;
            double two = 2.0;
            double four = 4.0;
            double six = 6.0;
            double eight = 8.0;
            double sixteen = 16.0;
            double thirtyTwo = 32.0;
            double sixtyFour = 64.0;
            double oneTwentyEight = 128.0;
            double tenth = 0.1;
            double grow11 = 1.1;
            double grow12 = 1.2;
            double grow13 = 1.3;
            double grow15 = 1.5;
            double milli = 0.001;
            double tiny12 = 1.0E-12;
            double tiny = 1.0E-200;
            // Mode-2 stage coefficients. With coef = 1/h they make the midpoint px satisfy px +
            // px_start/2 = (2·Δmid + 0.5·Δend)/h, and change the endpoint px by (4·Δend −
            // 8·Δmid)/h. Example: for z = t with px = 1, Δmid = h/2 and Δend = h, both sides of
            // the first relation are 1.5 and the change is 0.
            double a11 = -2.0; double a12 = -0.5; double a21 = 8.0; double a22 = -4.0;
            t = t0;
            tStart = t0;
            numJac = 0;
            // An incoming ier of −1 switches rj2 to forward differences; after that ier only
            // carries the result code.
            if (ier == -1) numJac = 1;
            ier = 0;
            // Each failed check overwrites ier, so the last failing one decides: n = 0 together
            // with eps = 0 ends with ier = 4 when nm and ncon pass.
            if (n <= 0 || m < 0 || m > n) ier = 1;
            if (hmn <= tiny || hmn > hmx) ier = 2;
            if (tk - t0 < hmn) ier = 3;
            if (eps <= tiny12) ier = 4;
            if (nm < 1 || nm > 4) ier = 5;
            if (ncon < 0 || ncon > 2) ier = 6;
            if (ncon == 1 && n0 != 3) ier = 6;
            if (ier == 0)
            {
                // Tolerance ladder for the step-growth rules: the growth factor depends on which
                // of tol/4 to tol/128 an error measure falls under.
                tol = eps;
                tol4 = tol / four;
                tol8 = tol / eight;
                tol16 = tol / sixteen;
                tol32 = tol / thirtyTwo;
                tol64 = tol / sixtyFour;
                tol128 = tol / oneTwentyEight;
                if (ncon == 1) goto L2;
                // l1 = 1 (ncon = 2) keeps the caller's z and px through startup; otherwise px and
                // the entries of z past m are zeroed.
                l1 = 0; if (ncon == 2) l1 = 1;
                // Iterates w ← w − 0.3·(w² − 2), whose fixed point is the square root of two.
                // After 20 rounds w1 and w2 hold only rounding residue, and eight times their
                // summed magnitudes gives epsMach. Its square root serves as the relative
                // perturbation delta.
                w = 1.41E0;
                for (i = 1; i <= 20; i++)
                {
                    w2 = w * w;
                    w1 = w2 - two;
                    w2 = w1 * (-.3E0);
                    w = w + w2;
                }
                epsMach = sixteen * (fabs(w1) + fabs(w2)) / two;
                epsRoot = sqrt(epsMach);
                delta = epsRoot;
                // Each offset is the slot before its region. n0 holds the running max of
                // |z[1..m]|, n1 the step-start z, and n2..n4 the last three px values. n5..n10
                // hold six past values of z[1..m], n11 a scale per component, n12/n13 and n14/n15
                // the packed J1/J2 of both stages, and n16/n17 the px right-hand sides. Then
                // n18/n19 negated residuals, n20/n21 U12 and L21, n22/n23 xr copies, n24/n25
                // scratch, n26/n27 px corrections, n28/n29 z corrections, n30..n32 accumulated
                // changes and n33..n35 previous magnitudes.
                n0 = 3;
                n1 = n0 + n;
                n2 = n1 + n;
                n3 = n2 + m;
                n4 = n3 + m;
                n5 = n4 + m;
                n6 = n5 + m;
                n7 = n6 + m;
                n8 = n7 + m;
                n9 = n8 + m;
                n10 = n9 + m;
                n11 = n10 + m;
                n12 = n11 + n;
                n13 = n12 + n * m;
                n14 = n13 + n * n;
                n15 = n14 + n * m;
                n16 = n15 + n * n;
                n17 = n16 + m;
                n18 = n17 + m;
                n19 = n18 + n;
                n20 = n19 + n;
                n21 = n20 + n * n;
                n22 = n21 + n * n;
                n23 = n22 + m;
                n24 = n23 + m;
                n25 = n24 + n;
                n26 = n25 + n;
                n27 = n26 + m;
                n28 = n27 + m;
                n29 = n28 + n;
                n30 = n29 + n;
                n31 = n30 + m;
                n32 = n31 + m;
                n33 = n32 + m;
                n34 = n33 + 2 * n;
                n35 = n34 + 2 * n;
                // From index 21 on, ip holds per-component sign-flip counts (ni1) and then the two
                // row permutations (ni2, ni3). Entries 1 to 16 are counters: ip[1] iterations in
                // the current solve, ip[2] all iterations, ip[3] accepted steps, ip[4] halvings,
                // ip[5] error-test failures, ip[6] Newton failures. ip[7]/ip[9] count iterations
                // and ip[8]/ip[10] steps of modes 1 and 2, ip[11] forced acceptances, ip[12]
                // sign-flip re-solves, and ip[13]..ip[16] failures by cause.
                ni1 = 21;
                ni2 = ni1 + n;
                ni3 = ni2 + n;
                for (i = 1; i <= 20 + 2 * n + m; i++) ip[i] = 0;
                for (i = 1; i <= 2*n*m + 4*n*n+ 15*n + 18*m + 4; i++) ar[i] = zero;
                // The first attempts use the minimum step, and the startup loop halves it further
                // until px settles.
                h = hmn;
                if (l1 == 0 && n > m)
                {
                    for (j = m + 1; j <= n; j++) z[j] = zero;
                    for (j = 1; j <= m; j++) px[j] = zero;
                }
                // rj1 and rj2 are zeroed at every index the solver reads before the first call, so
                // entries that fct never writes read as zero.
                for (j = 1; j <= n; j++)
                {
                    for (i = 1; i <= m; i++)
                        rj1[j * n + i] = zero;
                }
                for (j = 1; j <= n; j++)
                {
                    for (i = 1; i <= n; i++)
                        rj2[j * n + i] = zero;
                }
                // f goes in holding perturbation sizes delta·|z[i]|, or delta alone for near-zero
                // z[i], and comes back as the residual.
                for (i = 1; i <= n; i++)
                {
                    f[i] = delta;
                    if (fabs(z[i]) > tiny) f[i] = delta * fabs(z[i]);
                }
                ncon = 0; 
                nbad = 0;
                fct(z, px, f, rj1, rj2, n, m, t, h, ncon, ref nbad, ip, obj);
                if (nbad == 1) goto L24;
                ncon = 1;
                startup = 1;
                retMode = 0;
                mode = 0;
                // Startup keeps the starting z in n1 and px in n27, and each L0 round restarts
                // from them.
                for (j = 1; j <= n; j++) ar[j + n1] = z[j];
                for (i = 1; i <= m; i++) ar[i + n27] = px[i];
                L0: ;
                // Startup round: xp1 keeps the previous round's px, z and px restart from the
                // saved values, and a mode-0 solve with the current h follows. Because startup is
                // 1, the end of that solve returns to L1.
                for (i = 1; i <= m; i++)
                {
                    xp1[i] = px[i];
                    px[i] = ar[i + n27];
                }
                for (i = 1; i <= n; i++)
                    z[i] = ar[i + n1];
                if (l1 == 1) goto L4;
                for (i = 1; i <= m; i++) px[i] = zero;
                if (n <= m) goto L4;
                for (j = m + 1; j <= n; j++) { z[j] = zero; ar[j + n1] = zero; }
                goto L4;
                L1: ;
                // Compares this round's px with the previous round's xp1, component by component.
                // A relative change counts only if the ratio xp1/px is not within 0.1 of 2, 4, …,
                // 1024. Example: xp1 = 3, px = 1.5 gives ratio 2, so that component is skipped.
                // xp1 = 1.1, px = 1 gives a change of 0.1, which is above 0.001, so another round
                // runs.
                err1 = zero;
                for( i = 1; i <= m; i++)
                {
                    w = one;
                    l2 = 0;
                    if(fabs(px[i]) > tiny)
                    {
                        w1 = fabs(xp1[i] / px[i]);
                        w2 = fabs( (xp1[i] - px[i]) / px[i]);
                        for(k = 1; k <= 10; k++)
                        {
                            w = w * two;
                            if(fabs(w1 - w) < tenth) l2 = 1;
                        }
                        if(l2 == 0 && w2 > err1)
                            err1 = w2;
                    }
                }
                // h is halved before the test, so stepping continues with half the last startup
                // step.
                h = h / two;
                if (err1 > milli)
                    goto L0;
                fResPrev = fResMax;
                corrPrev = corrMax;
                // Settled: the differential components go back to their starting values and the
                // algebraic ones keep their solved values. All six history slots get the same
                // value, so the first divided differences are zero.
                for (i = 1; i <= m; i++)
                {
                    ar[i + n0] = fabs(z1[i]);
                    z[i] = ar[i + n1];
                    ar[i + n5] = z[i];
                    ar[i + n6] = z[i];
                    ar[i + n7] = z[i];
                    ar[i + n8] = z[i];
                    ar[i + n9] = z[i];
                    ar[i + n10] = z[i];
                }
                // h0..h4 are the current step size and the four before it, matching history slots
                // n5..n10.
                hLast = h;
                h0 = h;
                h1 = h;
                h2 = h;
                h3 = h;
                h4 = h;
                l1 = 0;
                l2 = 0;
                l3 = 0;
                l4 = 0;
                hPart = zero;
                hPrev = zero;
                for (i = 1; i <= n; i++)
                {
                    z1[i] = z[i];
                    ar[i + n1] = z[i];
                }
                for (i = 1; i <= m; i++)
                {
                    xp1[i] = px[i];
                    ar[i + n2] = px[i];
                    ar[i + n3] = px[i];
                    ar[i + n4] = px[i];
                }
                ncon = 0;
                fout(z, px, n, m, t, t0, tk, h, ref tkv, ncon, ip, obj);
                ncon = 1;
                atOutput = 0;
                L2 : ;
                // The first formula comes from nm: 1 to 3 fix modes 0 to 2, and 4 starts with mode
                // 2.
                atEnd = 0;
                startup = 0;
                if( h < hmn) h = hmn;
                if( h > hmx) h = hmx;
                mode = nm - 1;
                if(nm == 4) mode = 2;
                L3 : ;
                // When h is below epsMach·tStart, adding it would not change t. Such steps are
                // summed in hPart (stepKind 1, t stays put) until the sum is large enough and t
                // jumps by it (stepKind 2).
                t = tStart;
                stepKind = 0;
                tTol = epsMach * tStart;
                if (h < tTol) stepKind = 1;
                if(stepKind != 0)
                {
                    hPart = hPrev + h;
                    if(hPart >= tTol) stepKind = 2;
                }
                if(stepKind == 0)
                    t = tStart + h;
                if(stepKind == 2)
                    t = tStart + hPart;
                // The step lands on tkv or tk when either lies within half a step past its normal
                // end. Example: tStart = 1 and h = 0.3 with tkv = 1.2 shortens h to 0.2, while tkv
                // = 1.4 stretches it to 0.4. atOutput and atEnd record the hit.
                if(t + h / two >= tkv)
                {
                    if(fabs(tStart - tkv) >= tTol)
                    {
                        h = tkv - tStart;
                        t = tStart + h;
                    }
                    atOutput = 1;
                }
                if(t + h / two >= tk)
                {
                    if(fabs(tStart - tk) >= tTol)
                    {
                        h = tk - tStart;
                        t = tStart + h;
                    }
                    atEnd = 1;
                }
                L4 : ;
                // Setup for one Newton attempt: tkv falls back to 2·tk, ip[1] counts from zero,
                // n11 starts as |step-start z|, and the accumulated changes n30..n32 start at
                // zero.
                forced = 0;
                tkv = two * tk;
                resMax0 = zero;
                corrMax = zero;
                slowConv = 0;
                slowCount = 0;
                ip[1] = 0;
                for (i = 1; i <= n; i++)
                    ar[i + n11] = fabs(ar[i + n1]);
                for (i = 1; i <= m; i++)
                {
                    ar[i + n32] = zero;
                    ar[i + n31] = zero;
                    ar[i + n30] = zero;
                }
                // Mode 0 uses coef = −1/h and mode 1 uses −2/h, both with the one-stage loop at
                // L19. Mode 2 uses coef = 1/h with the two-stage loop at L15.
                switch (mode)
                {
                    case 1:
                        goto L5;
                    case 2:
                        goto L6;
                }
                coef = -one / h;
                goto L19;
                L5 : ;
                coef = -two / h;
                goto L19;
                L6 : ;
                coef = one / h;
                goto L15;
                L7 : ;
                // Acceptance for modes 1 and 2 first checks the four newest px values of each
                // component; in mode 2 these include the midpoint and endpoint values. A sign
                // change between neighbours counts only if its relative size is at least epsMach.
                // Three changes in a row, for example 1, −1, 1, −1, flag the component in
                // ip[ni1+i] and set signFlip.
                fResPrev = fResMax;
                corrPrev = corrMax;
                signFlip = 0;
                for (i = 1; i <= m; i++)
                {
                    sg1 = 0;
                    sg2 = 0;
                    sg3 = 0;
                    if (mode == 2)
                    {
                        y3 = ar[i + n4];
                        y2 = ar[i + n2];
                        y1 = px[i];
                        y0 = xp1[i];
                    }
                    else
                    {
                        y3 = ar[i + n4];
                        y2 = ar[i + n3];
                        y1 = ar[i + n2];
                        y0 = px[i];
                    }
                    r1 = y0 - y1;
                    r6 = y1 - y2;
                    r11 = y2 - y3;
                    if(y0 < zero) s1 = 1;
                    else s1 = 0;
                    if(y1 < zero) s2 = 1;
                    else s2 = 0;
                    if(s1 != s2) sg1 = 1;
                    w1 = fabs(y0);
                    w2 = fabs(y1);
                    if(w1 < w2) w1 = w2;
                    w2 = zero;
                    if(w1 > tiny)
                        w2 = fabs(r1 / w1);
                    if(w2 < epsMach) sg1 = 0;
                    if(y1 < zero) s1 = 1;
                    else s1 = 0;
                    if(y2 < zero) s2 = 1;
                    else s2 = 0;
                    if(s1 != s2) sg2 = 1;
                    w1 = fabs(y1);
                    w2 = fabs(y2);
                    if(w1 < w2) w1 = w2;
                    w2 = zero;
                    if(w1 > tiny)
                        w2 = fabs(r6 / w1);
                    if(w2 < epsMach) sg2 = 0;
                    if(y2 < zero) s1 = 1;
                    else s1 = 0;
                    if(y3 < zero) s2 = 1;
                    else s2 = 0;
                    if(s1 != s2) sg3 = 1;
                    w1 = fabs(y2);
                    w2 = fabs(y3);
                    if(w1 < w2) w1 = w2;
                    w2 = zero;
                    if(w1 > tiny)
                        w2 = fabs(r11 / w1);
                    if(w2 < epsMach) sg3 = 0;
                    ip[i + ni1] = sg1 + sg2 + sg3;
                    if (ip[i + ni1] == 3) signFlip = 1;
                }
                if (mode == 1) goto L10;
                if (signFlip == 0) goto L9;
                // With a flagged component, the step is re-solved from its start in mode 0, and
                // retMode brings L21 back to L8. The original solve's iteration count is kept in
                // savedIter.
                ip[12]++;
                retMode = 2;
                for (i = 1; i <= m; i++)
                {
                    ar[i + n27] = px[i];
                    px[i] = ar[i + n2];
                }
                for (j = 1; j <= n; j++)
                    z[j] = ar[j + n1];
                mode = 0;
                savedIter = ip[1];
                goto L4;
                L8: ;
                // Back from the mode-0 re-solve: only flagged components take the mode-0 px as
                // their endpoint value.
                ip[1] = savedIter;
                mode = 2;
                for (i = 1; i <= m; i++)
                    if (ip[i + ni1] == 3) xp1[i] = px[i];
                retMode = 0;
                L9: ;
                // Mode 2 accepted: the endpoint z1 becomes the new step start and the endpoint px
                // goes to n2. The midpoint px goes into n3 and n4; after a re-solve, unflagged
                // components use the midpoint px saved in n27 and flagged ones the re-solved
                // value.
                hNew = h;
                for (i = 1; i <= n; i++)
                {
                    z[i] = z1[i];
                    ar[i + n1] = z1[i];
                }
                for (i = 1; i <= m; i++)
                {
                    ar[i + n4] = px[i];
                    ar[i + n3] = px[i];
                    if (signFlip == 1)
                    {
                        ar[i + n4] = ar[i + n27];
                        ar[i + n3] = ar[i + n27];
                        if (ip[i + ni1] == 3)
                        {
                            ar[i + n4] = xp1[i];
                            ar[i + n3] = xp1[i];
                        }
                    }
                    px[i] = xp1[i];
                    ar[i + n2] = xp1[i];
                    if (ar[i + n0] < fabs(ar[i + n1]))
                        ar[i + n0] = fabs(ar[i + n1]);
                }
                ip[3]++;
                ip[10]++;
                fout(z, px, n, m, t, t0, tk, h, ref tkv, ncon, ip, obj);
                // Growth from err3. Above tol/16 the streak counters reset and h stays. Otherwise
                // h grows by 1.1 for err3 in (tol/32, tol/16], 1.2 in (tol/64, tol/32], 1.5 in
                // (tol/128, tol/64], or 2 at or below tol/128. If this step had the same size as
                // the previous one, a band's growth waits until its counter l1..l4 reaches 3;
                // after a size change it is immediate. err3 < epsRoot doubles at once, and a step
                // that hit an output time never grows.
                if(err3 > tol16) l1 = 0;
                if(err3 > tol16) l2 = 0;
                if(err3 > tol16) l3 = 0;
                if(err3 > tol16) l4 = 0;
                if(atOutput == 0 && err3 <= tol16)
                {
                    if( h == hLast && err3 > tol32)
                        l1 = l1 + 1;
                    if(h != hLast || l1 >= 3 || err3 <= tol32)
                    {
                        if(err3 > tol32) l1 = 0;
                        if(l1 == 0 && err3 > tol32) hNew = h * grow11;
                        if(err3 <= tol32)
                        {
                            if( h == hLast && err3 > tol64)
                                l2 = l2 + 1;
                            if(h != hLast || l2 >= 3 || err3 <= tol64)
                            {
                                if(err3 > tol64) l2 = 0;
                                if(l2 == 0 && err3 > tol64)
                                    hNew = h * grow12;
                                if(err3 <= tol64)
                                {
                                    if(h == hLast && err3 > tol128)
                                        l3 = l3 + 1;
                                    if(h != hLast || l3 >= 3 || err3 <= tol128)
                                    {
                                        if(err3 > tol128)
                                            l3 = 0;
                                        if(l3 == 0 && err3 > tol128)
                                            hNew = h * grow15;
                                        if(err3 <= tol128)
                                        {
                                            if(err3 < epsRoot)
                                                l4 = 3;
                                            if(h == hLast)
                                                l4 = l4 + 1;
                                            if(h != hLast || l4 >= 3)
                                            {
                                                l4 = 0;
                                                hNew = h * two;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // A very small mode-1 error lets nm = 4 try mode 1 next; for nm 1 to 3, L14 pins
                // the mode again.
                if(err2 < tol128)
                    mode = 1;
                goto L14;
                L10 : ;
                if(signFlip == 0) goto L12;
                ip[12]++;
                // Mode 1 with a flagged component: the mode-1 z is saved in n29 and its px in n27,
                // the step is re-solved in mode 0, and control returns through L11.
                retMode = 1;
                for (i = 1; i <= m; i++)
                {
                    ar[i + n27] = px[i];
                    px[i] = ar[i + n2];
                }
                for (i = 1; i <= n; i++)
                {
                    ar[i + n29] = z[i];
                    z[i] = ar[i + n1];
                }
                mode = 0;
                savedIter = ip[1];
                goto L4;
                L11 : ;
                // Flagged components take the mode-0 px, while z returns to the mode-1 solution
                // for every component.
                ip[1] = savedIter;
                mode = 1;
                for (i = 1; i <= m; i++)
                    if (ip[i + ni1] == 3) ar[i + n27] = px[i];
                for (i = 1; i <= n; i++)
                    z[i] = ar[i + n29];
                for (i = 1; i <= m; i++)
                    px[i] = ar[i + n27];
                retMode = 0;
                L12 : ;
                // Mode 1 accepted: z becomes the step start and the px history shifts by one (n4 ←
                // n3 ← n2 ← px).
                hNew = h;
                for (i = 1; i <= n; i++)
                {
                    z1[i] = z[i];
                    ar[i + n1] = z[i];
                }
                for (i = 1; i <= m; i++)
                {
                    xp1[i] = px[i];
                    ar[i + n4] = ar[i + n3];
                    ar[i + n3] = ar[i + n2];
                    ar[i + n2] = px[i];
                    if (ar[i + n0] < fabs(ar[i + n1]))
                        ar[i + n0] = fabs(ar[i + n1]);
                }
                ip[3]++;
                ip[8]++;
                fout(z, px, n, m, t, t0, tk, h, ref tkv, ncon, ip, obj);
                // Growth from err2 on a coarser ladder: 1.1 for err2 in (tol/16, tol/8], 1.3 in
                // (tol/32, tol/16], and 2 at or below tol/32, with the same streak rule as mode 2.
                // err2 at or above tol/8 switches nm = 4 to mode 2.
                if (err2 > tol8)
                    l1 = 0;
                if(err2 > tol8)
                    l2 = 0;
                if(err2 > tol8)
                    l3 = 0;
                if(atOutput == 0 && err2 <= tol8)
                {
                    if (h == hLast && err2 > tol16)
                        l1 = l1 + 1;
                    if(h != hLast || l1 >= 3 || err2 <= tol16)
                    {
                        if(err2 > tol16) l1 = 0;
                        if(l1 == 0 && err2 > tol16) hNew = h * grow11;
                        if(err2 <= tol16)
                        {
                            if (h == hLast && err2 > tol32)
                                l2 = l2 + 1;
                            if(h != hLast || l2 >= 3 || err2 <= tol32)
                            {
                                if(err2 > tol32) l2 = 0;
                                if(l2 == 0 && err2 > tol32) hNew = h * grow13;
                                if(err2 <= tol32)
                                {
                                    if(err2 < epsRoot)
                                        l3 = 3;
                                    if(h == hLast)
                                        l3 = l3 + 1;
                                    if(h != hLast || l3 >= 3)
                                    {
                                        l3 = 0;
                                        hNew = h * two;
                                    }
                                }
                            }
                        }
                    }
                }
                if(err2 >= tol8) mode = 2;
                goto L14;
                L13 : ;
                // Mode 0 accepted: z and px become the step start. h grows by 1.2, 1.5 or 2 when
                // err1 is at most tol/4, tol/8 or tol/16, with no streak rule and no growth on an
                // output step.
                hNew = h;
                for (i = 1; i <= n; i++)
                    ar[i + n1] = z[i];
                for (i = 1; i <= m; i++)
                {
                    ar[i + n2] = px[i];
                    if (ar[i + n0] < fabs(ar[i + n1]))
                        ar[i + n0] = fabs(ar[i + n1]);
                }
                ip[3] = ip[3] + 1;
                fout(z, px, n, m, t, t0, tk, h, ref tkv, ncon, ip, obj);
                fResPrev = fResMax;
                corrPrev = corrMax;
                if (atOutput == 0 && err1 <= tol4)
                {
                    hNew = h * grow12;
                    if (err1 <= tol8)
                    {
                        hNew = h * grow15;
                        if (err1 <= tol16) hNew = h * two;
                    }
                }
                L14 : ;
                // Common to all accepted steps: hLast keeps this step's size for the streak rules,
                // nm 1 to 3 pins the mode, and the z and step-size histories shift by one so n5
                // and h0 are free for the next step.
                hLast = h;
                if (nm == 1) mode = 0;
                if (nm == 2) mode = 1;
                if (nm == 3) mode = 2;
                h = hNew;
                if (h > hmx) h = hmx;
                if (h < hmn) h = hmn;
                for(i = 1; i <= m; i++)
                {
                    ar[i + n10] = ar[i + n9];
                    ar[i + n9] = ar[i + n8];
                    ar[i + n8] = ar[i + n7];
                    ar[i + n7] = ar[i + n6];
                    ar[i + n6] = ar[i + n5];
                }
                h4 = h3;
                h3 = h2;
                h2 = h1;
                h1 = h0;
                // tStart moves to this step's t; after a stepKind 1 step t did not move, and hPart
                // carries the sum forward in hPrev.
                tStart = t;
                if(stepKind == 2) hPart = zero;
                hPrev = hPart;
                if(atOutput == 1) atOutput = 0;
                // The loop ends only after an accepted step that reached tk; a halved step clears
                // atEnd in L30.
                if(atEnd != 1) goto L3;
                goto L32;
                L15 : ;
                // Two-stage Newton loop: the midpoint state (z, px) at tMid and the endpoint state
                // (z1, xp1) at t are corrected together. Both coupling blocks are cleared on each
                // pass, because dlur1 only subtracts into them. The right-hand sides at n16 and
                // n17 apply the relations of a11..a22, using n30 and n31 as the accumulated z
                // changes of the two stages and n32 as the change of xp1.
                for (i = 1; i <= 2 * (n * n); i++) ar[i + n20] = zero;
                for (i = 1; i <= m; i++)
                {
                    r1 = a11 * ar[i + n30] + a12 * ar[i + n31];
                    r6 = a21 * ar[i + n30] + a22 * ar[i + n31];
                    ar[i + n16] = -(px[i] + coef * r1 + ar[i + n2] / two);
                    ar[i + n17] = -(coef * r6 + ar[i + n32]);
                }
                // tMid is half the step, or half the summed hPart, past tStart; with stepKind 1
                // both stages are evaluated at tStart.
                tMid = tStart;
                if (stepKind == 0)
                    tMid = tStart + h / two;
                if (stepKind == 2)
                    tMid = tStart + hPart / two;
                for (i = 1; i <= n; i++)
                {
                    f[i] = delta;
                    if (fabs(z[i]) > tiny) f[i] = delta * fabs(z[i]);
                }
                nbad = 0;
                // call records which of the two evaluations is running, so L27 can resume after
                // the right one.
                call = 1;
                fct(z, px, f, rj1, rj2, n, m, tMid, h, ncon, ref nbad, ip, obj);
                if (nbad != 0) goto L24;
                L16 : ;
                // The derivative Jacobian rj1 (indexed i*n+j) is packed column by column into n12.
                // Its m columns of length n are followed directly by the n columns of rj2 at n13,
                // since n13 = n12 + n*m and k1 simply keeps counting.
                k1 = 1;
                for (j = 1; j <= m; j++)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[k1 + n12] = rj1[i * n + j];
                        k1++;
                    }
                }
                // Finite-difference rj2: each z[i], from the last down, is pushed by w =
                // delta·|z[i]| (or delta), fct runs with ncon = 3, and column i becomes (f −
                // f0)/w. z[i] and f are restored afterwards. J1 was packed before these calls, so
                // rj1 values they produce never reach the matrix.
                if (numJac == 1)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[i + n25] = f[i];
                        ar[i + n24] = z[i];
                    }
                    for (i = n; i >= 1; i--)
                    {
                        w = delta;
                        if (fabs(z[i]) > tiny) w = delta * fabs(z[i]);
                        z[i] = z[i] + w;
                        nbad = 0;
                        ncon = 3;
                        fct(z, px, f, rj1, rj2, n, m, tMid, h, ncon, ref nbad, ip, obj);
                        ncon = 1;
                        if (nbad == 1) goto L24;
                        for (j = 1; j <= n; j++)
                            rj2[j * n + i] = (f[j] - ar[j + n25]) / w;
                        z[i] = ar[i + n24];
                    }
                    for (i = 1; i <= n; i++)
                        f[i] = ar[i + n25];
                }
                for (j = 1; j <= n; j++)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[k1 + n12] = rj2[i * n + j];
                        k1++;
                    }
                }
                // The negated residuals form the right-hand side b of the linear solve.
                for (i = 1; i <= n; i++)
                    ar[i + n18] = -f[i];
                for (i = 1; i <= n; i++)
                {
                    f[i] = delta;
                    if (fabs(z1[i]) > tiny) f[i] = delta * fabs(z1[i]);
                }
                nbad = 0;
                call = 2;
                fct(z1, xp1, f, rj1, rj2, n, m, t, h, ncon, ref nbad, ip, obj);
                if (nbad != 0) goto L24;
                L17 : ;
                k1 = 1;
                for (j = 1; j <= m; j++)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[k1 + n14] = rj1[i * n + j];
                        k1++;
                    }
                }
                if (numJac == 1)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[i + n25] = f[i];
                        ar[i + n24] = z1[i];
                    }
                    for (i = n; i >= 1; i--)
                    {
                        w = delta;
                        if (fabs(z1[i]) > tiny) w = delta * fabs(z1[i]);
                        z1[i] = z1[i] + w;
                        nbad = 0;
                        ncon = 3;
                        fct(z1, xp1, f, rj1, rj2, n, m, t, h, ncon, ref nbad, ip, obj);
                        ncon = 1;
                        if (nbad == 1) goto L24;
                        for (j = 1; j <= n; j++)
                            rj2[j * n + i] = (f[j] - ar[j + n25]) / w;
                        z1[i] = ar[i + n24];
                    }
                    for (i = 1; i <= n; i++)
                        f[i] = ar[i + n25];
                }
                for (j = 1; j <= n; j++)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[k1 + n14] = rj2[i * n + j];
                        k1++;
                    }
                }
                for (i = 1; i <= n; i++)
                    ar[i + n19] = -f[i];
                // resMax0 keeps the largest residual of the first two evaluations, over equations
                // and px relations of both stages; later ratios are taken against it.
                if (ip[1] <= 1)
                {
                    for (i = 1; i <= 2 * n; i++)
                    {
                        if (fabs(ar[i + n18]) > resMax0)
                            resMax0 = fabs(ar[i + n18]);
                    }
                    for (i = 1; i <= 2 * m; i++)
                    {
                        if (fabs(ar[i + n16]) > resMax0)
                            resMax0 = fabs(ar[i + n16]);
                    }
                }
                // resMax covers every residual, fResMax only the equations; the accepted step's
                // fResMax becomes fResPrev.
                resMax = zero;
                fResMax = zero;
                for (i = 1; i <= 2 * n; i++)
                {
                    if (fabs(ar[i + n18]) > resMax)
                        resMax = fabs(ar[i + n18]);
                    if (fabs(ar[i + n18]) > fResMax)
                        fResMax = fabs(ar[i + n18]);
                }
                for (i = 1; i <= 2 * m; i++)
                {
                    if (fabs(ar[i + n16]) > resMax)
                        resMax = fabs(ar[i + n16]);
                }
                // After the first correction: corrChange is the largest factor, at least 1, by
                // which any normalized z correction changed since the previous pass, in either
                // direction. fRatio and corrRatio compare the previous accepted step's final
                // residual and correction with the current ones. slowConv is set when the first
                // correction already cut the residual below epsRoot·resMax0.
                if (ip[1] != 0)
                {
                    if (resMax0 < tiny) goto L18;
                    corrChange = one;
                    for (i = 1; i <= 2 * n; i++)
                    {
                        w1 = one;
                        w2 = one;
                        w3 = fabs(ar[i + n28]);
                        w4 = fabs(ar[i + n34]);
                        if (w3 > tiny) w1 = w4 / w3;
                        if (w4 > tiny) w2 = w3 / w4;
                        if (w2 > w1) w1 = w2;
                        if (corrChange < w1) corrChange = w1;
                    }
                    resRatio = zero;
                    if (resMax0 > tiny) resRatio = resMax / resMax0;
                    if (resRatio < epsRoot && ip[1] == 1) slowConv = 1;
                    fRatio = one;
                    if (fResMax > tiny) fRatio = fResPrev / fResMax;
                    if (fResPrev < tiny) fRatio = one;
                    corrRatio = one;
                    if (corrMax > tiny) corrRatio = corrPrev / corrMax;
                }
                // From the second pass, with corrections changing by at most a factor of 8, a
                // correction below epsRoot counts as converged. From the third pass, while h >
                // 4·hmn, corrRatio below 0.1 (below 1e-200 if slowConv is set) goes to L26; e.g.
                // corrPrev = 1e-6 and corrMax = 2e-5 give 0.05. Otherwise the second such pass
                // stops with forced = 1, or forced = 0 when slowConv is set and a ratio exceeds
                // 0.1.
                if (ip[1] >= 2 && corrChange <= eight)
                {
                    if (corrMax < epsRoot) goto L18;
                    if (ip[1] != 2)
                    {
                        if ((corrRatio < tiny && h > four * hmn) || (corrRatio < tenth && h > four * hmn && slowConv != 1))
                            goto L26;
                        slowCount++;
                        if (slowCount >= 2)
                        {
                            forced = 1;
                            if ((corrRatio <= tenth && fRatio <= tenth) || slowConv != 1) goto L18;
                            forced = 0;
                            goto L18;
                        }
                    }
                }
                // Magnitudes of the current residuals, normalized z corrections and px corrections
                // are kept so the next pass can compare against them.
                ier = 0;
                for (i = 1; i <= 2 * n; i++)
                {
                    ar[i + n33] = fabs(ar[i + n18]);
                    ar[i + n34] = fabs(ar[i + n28]);
                    ar[i + n35] = fabs(ar[i + n26]);
                }
                // ip[1] counts an iteration before the checks, so an eleventh correction ends the
                // attempt at L25.
                dlur1(n, m, n12, n13, ni2, n14, n15, ni3, n21, n20, ar, ip, a11, a12, a21, a22, coef, ref ier);
                if (ier != 0) goto L31;
                dpoh(n, m, n12, n13, n18, n16, n28, n24, n26, n22, ni2
                        , n14, n15, n19, n17, n29, n25, n27, n23, ni3, n21, n20, ar, ip
                        , a11, a12, a21, a22, coef, ref ier);
                ip[1] = ip[1] + 1;
                if (ier == 8) goto L31;
                if (ip[1] > 10) goto L25;
                // Corrections below epsMach relative to |z| are dropped. From the third pass on, a
                // component whose previous correction was exactly zero stays frozen.
                for (i = 1; i <= n; i++)
                {
                    w = fabs(ar[i + n28]);
                    w1 = fabs(z[i]);
                    if (w1 > tiny) w = w / w1;
                    if (w <= epsMach && w1 > tiny) ar[i + n28] = zero;
                    if (ip[1] >= 3 && ar[i + n34] == zero) ar[i + n28] = zero;
                    w = fabs(ar[i + n29]);
                    w1 = fabs(z1[i]);
                    if (w1 > tiny) w = w / w1;
                    if (w <= epsMach && w1 > tiny) ar[i + n29] = zero;
                    // The endpoint stage's previous corrections follow the midpoint ones: after n
                    // values in n34, hence the offset n, and after m values in n35 (offset m below).
                    if (ip[1] >= 3 && ar[n + i + n34] == zero) ar[i + n29] = zero;
                }
                for (i = 1; i <= m; i++)
                {
                    w2 = fabs(px[i]);
                    w3 = fabs(ar[i + n26]);
                    if (w2 > tiny) w3 = w3 / w2;
                    if (w3 <= epsMach && w2 > tiny) ar[i + n26] = zero;
                    if (ip[1] >= 3 && ar[i + n35] == zero) ar[i + n26] = zero;
                    w2 = fabs(xp1[i]);
                    w3 = fabs(ar[i + n27]);
                    if (w2 > tiny) w3 = w3 / w2;
                    if (w3 <= epsMach && w2 > tiny) ar[i + n27] = zero;
                    if (ip[1] >= 3 && ar[m + i + n35] == zero) ar[i + n27] = zero;
                }
                // The corrections are applied, and the scale n11 rises to the largest |z| or |z1|
                // seen.
                for (i = 1; i <= n; i++)
                {
                    z[i] = z[i] + ar[i + n28];
                    z1[i] = z1[i] + ar[i + n29];
                    if (ar[i + n11] < fabs(z[i])) ar[i + n11] = fabs(z[i]);
                    if (ar[i + n11] < fabs(z1[i])) ar[i + n11] = fabs(z1[i]);
                }
                // The raw changes for the stage relations are accumulated here, before the
                // normalization below; normalizing first would put scaled values into n30 and n31.
                for (i = 1; i <= m; i++)
                {
                    px[i] = px[i] + ar[i + n26];
                    xp1[i] = xp1[i] + ar[i + n27];
                    ar[i + n32] = ar[i + n32] + ar[i + n27];
                    ar[i + n30] = ar[i + n30] + ar[i + n28];
                    ar[i + n31] = ar[i + n31] + ar[i + n29];
                }
                // corrMax is the largest correction relative to n11, after those under epsMach are
                // flushed to zero.
                corrMax = zero;
                for (i = 1; i <= n; i++)
                {
                    if (ar[i + n11] > tiny) ar[i + n29] = ar[i + n29] / ar[i + n11];
                    if (ar[i + n11] > tiny) ar[i + n28] = ar[i + n28] / ar[i + n11];
                    if (fabs(ar[i + n28]) < epsMach) ar[i + n28] = zero;
                    if (fabs(ar[i + n29]) < epsMach) ar[i + n29] = zero;
                    if (fabs(ar[i + n29]) > corrMax) corrMax = fabs(ar[i + n29]);
                    if (fabs(ar[i + n28]) > corrMax) corrMax = fabs(ar[i + n28]);
                }
                goto L15;
                L18: ;
                // Two-stage converged: the endpoint value of each differential component enters
                // the history as its newest point before the error test.
                ip[2] = ip[2] + ip[1];
                ip[9] = ip[9] + ip[1];
                h0 = h;
                for (i = 1; i <= m; i++)
                    ar[i + n5] = z1[i];
                goto L29;
                L19: ;
                // One-stage Newton loop. xr at n16 makes dlur's dx satisfy px = Δz/h in mode 0, or
                // px + px_start = 2·Δz/h in mode 1, where Δz is n30 plus the new correction.
                if (mode == 1)
                {
                    for (i = 1; i <= m; i++)
                        ar[i + n16] = -(px[i] + coef * ar[i + n30] + ar[i + n2]);
                }
                else
                {
                    for (i = 1; i <= m; i++)
                        ar[i + n16] = -(px[i] + coef * ar[i + n30]);
                }
                for (i = 1; i <= n; i++)
                {
                    f[i] = delta;
                    if (fabs(z[i]) > tiny) f[i] = delta * fabs(z[i]);
                }
                nbad = 0;
                fct(z, px, f, rj1, rj2,n, m, t, h, ncon, ref nbad, ip, obj);
                if (nbad != 0) goto L24;
                L20 : ;
                k1 = 1;
                for (j = 1; j <= m; j++)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[k1 + n12] = rj1[i * n + j];
                        k1++;
                    }
                }
                if (numJac == 1)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[i + n25] = f[i];
                        ar[i + n24] = z[i];
                    }
                    for (i = n; i >= 1; i--)
                    {
                        w = delta;
                        if (fabs(z[i]) > tiny) w = delta * fabs(z[i]);
                        z[i] = z[i] + w;
                        nbad = 0;
                        ncon = 3;
                        fct(z, px, f, rj1, rj2, n, m, t, h, ncon, ref nbad, ip, obj);
                        ncon = 1;
                        if (nbad == 1) goto L24;
                        for (j = 1; j <= n; j++)
                            rj2[j * n + i] = (f[j] - ar[j + n25]) / w;
                        z[i] = ar[i + n24];
                    }
                    for (i = 1; i <= n; i++)
                        f[i] = ar[i + n25];
                }
                for (j = 1; j <= n; j++)
                {
                    for (i = 1; i <= n; i++)
                    {
                        ar[k1 + n12] = rj2[i * n + j];
                        k1++;
                    }
                }
                for (i = 1; i <= n; i++)
                    ar[i + n18] = -f[i];
                // The same residual bookkeeping as the two-stage loop, over n equations and m px
                // relations.
                if (ip[1] <= 1)
                {
                    for(i = 1; i <= n; i++)
                        if (fabs(ar[i + n18]) > resMax0) resMax0 = fabs(ar[i + n18]);
                    for (i = 1; i <= m; i++)
                        if (fabs(ar[i + n16]) > resMax0) resMax0 = fabs(ar[i + n16]);
                }
                resMax = zero;
                fResMax = zero;
                for (i = 1; i <= n; i++)
                {
                    if (fabs(ar[i + n18]) > resMax) resMax = fabs(ar[i + n18]);
                    if (fabs(ar[i + n18]) > fResMax) fResMax = fabs(ar[i + n18]);
                }
                for (i = 1; i <= m; i++)
                {
                    if (fabs(ar[i + n16]) > resMax) resMax = fabs(ar[i + n16]);
                }
                // With a starting residual below 1e-200 no correction is made, and the attempt
                // goes straight to L21.
                if (resMax0 >= tiny)
                {
                    if(ip[1] != 0)
                    {
                        corrChange = one;
                        for (i = 1; i <= n; i++)
                        {
                            w1 = one;
                            w2 = one;
                            w3 = fabs(ar[i + n28]);
                            w4 = fabs(ar[i + n34]);
                            if (w3 > tiny) w1 = w4 / w3;
                            if (w4 > tiny) w2 = w3 / w4;
                            if (w2 > w1) w1 = w2;
                            if (corrChange < w1) corrChange = w1;
                        }
                        resRatio = zero;
                        if (resMax0 > tiny) resRatio = resMax / resMax0;
                        if(resRatio < epsRoot && ip[1] == 1) slowConv = 1;
                        fRatio = one;
                        if (fResMax > tiny) fRatio = fResPrev / fResMax;
                        if (fResPrev < tiny) fRatio = one;
                        corrRatio = one;
                        if (corrMax > tiny) corrRatio = corrPrev / corrMax;
                    }
                    if (ip[1] >= 2)
                    {
                        // A sign-flip re-solve is cut off at ten iterations and taken as
                        // converged.
                        if (signFlip == 1 && ip[1] == 10)
                        {
                            goto L21;
                        }
                        if (corrChange <= eight)
                        {
                            if (corrMax < epsRoot) goto L21;
                            if (ip[1] != 2)
                            {
                                if ((corrRatio < tiny && h > four * hmn) || (corrRatio < tenth && h > four * hmn && slowConv != 1))
                                    goto L26;
                                slowCount++;
                                if (slowCount >= 2)
                                {
                                    forced = 1;
                                    if ((corrRatio <= tenth && fRatio <= tenth) || slowConv != 1) goto L21;
                                    forced = 0;
                                    goto L21;
                                }
                            }
                        }
                    }
                    ier = 0;
                    for (i = 1; i <= n; i++)
                    {
                        ar[i + n33] = fabs(ar[i + n18]);
                        ar[i + n34] = fabs(ar[i + n28]);
                        ar[i + n35] = fabs(ar[i + n26]);
                    }
                    // Jacobians are evaluated afresh and refactored on every pass.
                    dlur(n, m, n12, n13, n18, n16, n28, n24, n26, n22, ni2, ar, ip, coef, ref ier);
                    ip[1] = ip[1] + 1;
                    if (ier != 0) goto L31;
                    if (ip[1] > 10) goto L25;
                    for (i = 1; i <= n; i++)
                    {
                        w = fabs(ar[i + n28]);
                        w1 = fabs(z[i]);
                        if (w1 > tiny) w = w / w1;
                        if (w <= epsMach && w1 > tiny) ar[i + n28] = zero;
                        if (ip[1] >= 3 && ar[i + n34] == zero) ar[i + n28] = zero;
                    }
                    for (i = 1; i <= m; i++)
                    {
                        w2 = fabs(px[i]);
                        w3 = fabs(ar[i + n26]);
                        if (w2 > tiny) w3 = w3 / w2;
                        if (w3 <= epsMach && w2 > tiny) ar[i + n26] = zero;
                        if (ip[1] >= 3 && ar[i + n35] == zero) ar[i + n26] = zero;
                    }
                    for (i = 1; i <= n; i++)
                    {
                        z[i] = z[i] + ar[i + n28];
                        if (ar[i + n11] < fabs(z[i])) ar[i + n11] = fabs(z[i]);
                    }
                    for (i = 1; i <= m; i++)
                    {
                        ar[i + n30] = ar[i + n30] + ar[i + n28];
                        px[i] = px[i] + ar[i + n26];
                    }
                    corrMax = zero;
                    for (i = 1; i <= n; i++)
                    {
                        if (ar[i + n11] > tiny) ar[i + n28] = ar[i + n28] / ar[i + n11];
                        if (fabs(ar[i + n28]) < epsMach) ar[i + n28] = zero;
                        if (fabs(ar[i + n28]) > corrMax) corrMax = fabs(ar[i + n28]);
                    }
                    goto L19;
                }
                L21 : ;
                // One-stage converged. A sign-flip re-solve returns to L11 or L8 without an error
                // test, and a startup round returns to L1. Otherwise z[1..m] enters the history
                // for the error test.
                ip[2] = ip[2] + ip[1];
                if (mode == 1) ip[7] = ip[7] + ip[1];
                switch (retMode)
                {
                    case 1:
                        goto L11;
                    case 2:
                        goto L8;
                }
                if (startup == 1)
                    goto L1;
                h0 = h;
                for (i = 1; i <= m; i++)
                    ar[i + n5] = z[i];
                goto L29;
                L22: ;
                // Error test failed: above 4·hmn the step is halved; nearer the minimum step it is
                // accepted through the mode's own acceptance path.
                ip[5] = ip[5] + 1;
                if (h > four * hmn) goto L30;
                if (mode != 0) goto L7;
                goto L13;
                L23: ;
                // A forced acceptance whose err1 exceeds epsRoot is halved instead.
                ip[13] = ip[13] + 1;
                goto L30;
                L24 : ;
                // Failures by cause (fct, the iteration limit, divergence or a singular matrix)
                // all pass through L27, which also counts ip[6].
                ip[14] = ip[14] + 1;
                goto L27;
                L25 : ;
                ip[15] = ip[15] + 1;
                goto L27;
                L26 : ;
                ip[16] = ip[16] + 1;
                L27 : ;
                ip[6] = ip[6] + 1;
                // nbad = 2 with h at most 2·hmn is not a failure. Control resumes right after the
                // fct call that returned it, with whatever that call produced; in mode 2, call
                // picks the midpoint or the endpoint call.
                if (mode == 2)
                {
                    if (nbad == 2 && (h <= two * hmn && call == 1)) goto L16;
                    if (nbad == 2 && (h <= two * hmn && call == 2)) goto L17;
                    goto L28;
                }
                if (nbad == 2 && h <= two * hmn)
                    goto L20;
                L28 : ;
                // Reaching the minimum step ends the integration, which then reports ier (7 unless
                // a singular matrix set 8) and calls fout with ncon = -1.
                if (h <= hmn)
                {
                    if (ier == 0) ier = 7;
                    goto L32;
                }
                // A failure during a re-solve restores the interrupted formula before halving; L30
                // then clears retMode.
                if (retMode == 1)
                    mode = 1;
                if (retMode == 2)
                    mode = 2;
                goto L30;
                L29: ;
                // Error measures come from divided differences of each differential component's
                // six history values over the spacings h4..h0. Every c factor carries w = h0: r8
                // is the newest second-level difference, r11 the newest third-level one and r14
                // the fifth-level one. Divided by the scale, their maxima times 2, 6 and 64 give
                // err1, err2 and err3, tested against tol in modes 0, 1 and 2. A history on a
                // straight line gives zero for all three.
                err1 = zero;
                err2 = zero;
                err3 = zero;
                w = h0;
                c1 = w / h4;
                c2 = w / h3;
                c3 = w / h2;
                c4 = w / h1;
                c5 = w / h0;
                c6 = w / (h4 + h3);
                c7 = w / (h3 + h2);
                c8 = w / (h2 + h1);
                c9 = w / (h1 + h0);
                c10 = w / (h4 + h3 + h2);
                c11 = w / (h3 + h2 + h1);
                c12 = w / (h2 + h1 + h0);
                c13 = w / (h4 + h3 + h2 + h1);
                c14 = w / (h3 + h2 + h1 + h0);
                c15 = w / (h4 + h3 + h2 + h1 + h0);
                for (i = 1; i <= m; i++)
                {
                    // The scale is the larger of n11 and the running maximum in n0.
                    if (ar[i + n0] > ar[i + n11]) ar[i + n11] = ar[i + n0];
                    r1 = (ar[i + n9] - ar[i + n10]) * c1;
                    r2 = (ar[i + n8] - ar[i + n9]) * c2;
                    r3 = (ar[i + n7] - ar[i + n8]) * c3;
                    r4 = (ar[i + n6] - ar[i + n7]) * c4;
                    r13 = (ar[i + n5] - ar[i + n6]) * c5;
                    r5 = (r2 - r1) * c6;
                    r6 = (r3 - r2) * c7;
                    r7 = (r4 - r3) * c8;
                    r8 = (r13 - r4) * c9;
                    r9 = (r6 - r5) * c10;
                    r10 = (r7 - r6) * c11;
                    r11 = (r8 - r7) * c12;
                    r12 = (r10 - r9) * c13;
                    r14 = ((r11 - r10) * c14 - r12) * c15;
                    e1 = fabs(r8);
                    e2 = fabs(r11);
                    e3 = fabs(r14);
                    if (ar[i + n11] > tiny)
                    {
                        e1 = fabs(e1) / ar[i + n11];
                        e2 = fabs(e2) / ar[i + n11];
                        e3 = fabs(e3) / ar[i + n11];
                    }
                    if (e1 > err1) err1 = e1;
                    if (e2 > err2) err2 = e2;
                    if (e3 > err3) err3 = e3;
                }
                err1 = err1 * two;
                ar[1] = err1;
                err2 = err2 * six;
                ar[2] = err2;
                err3 = err3 * sixtyFour;
                ar[3] = err3;
                // A forced acceptance is rejected when err1 exceeds epsRoot and eps ≤ 100;
                // otherwise it is counted.
                if (forced == 1 && eps <= 100.0E0 && ar[1] > epsRoot)
                    goto L23;
                if (forced == 1)
                    ip[11] = ip[11] + 1;
                if (mode == 0)
                {
                    if (err1 <= tol) goto L13;
                    goto L22;
                }
                if (mode == 1)
                {
                    if (err2 <= tol) goto L7;
                    goto L22;
                }
                if (mode == 2)
                {
                    if (err3 <= tol) goto L7;
                    goto L22;
                }
                L30 : ;
                // Reject and halve: both stages restart from the step-start state in n1 and n2,
                // and the history is resampled so its four newest spacings match halved steps.
                h = h / two;
                for (i = 1; i <= n; i++)
                {
                    z[i] = ar[i + n1];
                    z1[i] = ar[i + n1];
                }
                for (i = 1; i <= m; i++)
                {
                    px[i] = ar[i + n2];
                    xp1[i] = ar[i + n2];
                }
                // Newton interpolation through the older history values in n10..n6, placed at 0,
                // h4, h4+h3 and so on. It is evaluated at h1/2 before n6's point (yMid) and at
                // h2/2 before n7's point (yEnd); each c is an offset from a node divided by a node
                // span. The history becomes n8's value, yEnd, n7's value, yMid and n6's value,
                // spaced h2/2, h2/2, h1/2, h1/2.
                hHalf1 = h1 / two;
                hHalf2 = h2 / two;
                for (i = 1; i <= m; i++)
                {
                    w = h4 + h3 + h2 + hHalf1;
                    c1 = w / h4;
                    c2 = w / h3;
                    c3 = w / h2;
                    c4 = w / h1;
                    w = h3 + h2 + hHalf1;
                    c6 = w / (h4 + h3);
                    c7 = w / (h3 + h2);
                    c8 = w / (h2 + h1);
                    w = h2 + hHalf1;
                    c10 = w / (h4 + h3 + h2);
                    c11 = w / (h3 + h2 + h1);
                    w = hHalf1;
                    c13 = w / (h4 + h3 + h2 + h1);
                    w1 = ar[i + n9] - ar[i + n10];
                    w2 = ar[i + n8] - ar[i + n9];
                    w3 = ar[i + n7] - ar[i + n8];
                    w4 = ar[i + n6] - ar[i + n7];
                    r1 = w1 * c1;
                    r2 = w2 * c2;
                    r3 = w3 * c3;
                    r4 = w4 * c4;
                    r5 = (r2 - r1) * c6;
                    r6 = (r3 - r2) * c7;
                    r7 = (r4 - r3) * c8;
                    r9 = (r6 - r5) * c10;
                    r10 = (r7 - r6) * c11;
                    r12 = (r10 - r9) * c13;
                    yMid = ar[i + n10] + r1 + r5 + r9 + r12;
                    w = h4 + h3 + hHalf2;
                    c1 = w / h4;
                    c2 = w / h3;
                    c3 = w / h2;
                    c4 = w / h1;
                    w = h3 + hHalf2;
                    c6 = w / (h4 + h3);
                    c7 = w / (h3 + h2);
                    c8 = w / (h2 + h1);
                    w = hHalf2;
                    c10 = w / (h4 + h3 + h2);
                    c11 = w / (h3 + h2 + h1);
                    w = -hHalf2;
                    c13 = w / (h4 + h3 + h2 + h1);
                    r1 = w1 * c1;
                    r2 = w2 * c2;
                    r3 = w3 * c3;
                    r4 = w4 * c4;
                    r5 = (r2 - r1) * c6;
                    r6 = (r3 - r2) * c7;
                    r7 = (r4 - r3) * c8;
                    r9 = (r6 - r5) * c10;
                    r10 = (r7 - r6) * c11;
                    r12 = (r10 - r9) * c13;
                    yEnd = ar[i + n10] + r1 + r5 + r9 + r12;
                    ar[i + n10] = ar[i + n8];
                    ar[i + n8] = ar[i + n7];
                    ar[i + n7] = yMid;
                    ar[i + n9] = yEnd;
                }
                // The new spacings; h0 is set again when the next attempt converges.
                h4 = hHalf2;
                h3 = h4;
                h2 = hHalf1;
                h1 = h2;
                ip[4]++;
                ip[2] = ip[2] + ip[1];
                if (mode == 2) ip[9] = ip[9] + ip[1];
                if (mode == 1) ip[7] = ip[7] + ip[1];
                atEnd = 0;
                atOutput = 0;
                retMode = 0;
                goto L3;
                L31 : ;
                // A singular matrix from either solver is treated as a Newton failure: above hmn
                // the step is halved, and at the minimum ier stays 8.
                if (ier == 8) goto L26;
            }
            L32: ;
            t0 = t;
            if (ier == 0) return;
            ncon = -1;
            fout(z, px, n, m, t, t0, tk, h, ref tkv, ncon, ip, obj);
        }
    }
}
