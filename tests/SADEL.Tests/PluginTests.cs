/*
 * Drives the SADEL plug-in through the host's interfaces and checks its log, its term list, its
 * solutions, its error codes and its messages. xUnit builds a new instance for each test, so every
 * test gets its own initialised Plugin and an empty Store, and Dispose runs afterwards. T turns
 * space-separated postfix words into terms, and Define stores a left:body definition through
 * Preprocessing. Manzhuk calls ExpressionEvaluation and evaluates the returned terms in the same
 * store into a table of doubles, and Ier reads ier back from that store. ODE and DAE results are
 * compared with closed-form solutions row by row.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SADEL;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

// The solver keeps static state: two solves must never run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SADEL.Tests
{
    /// <summary>Drives SADEL.Plugin as the host does, with the stand-in's Store.</summary>
    public class PluginTests : IDisposable
    {
        readonly Plugin plugin = new Plugin();
        /// <summary>
        /// Not readonly: ExpressionEvaluation takes it by ref, and one DAE test swaps in a new
        /// Store to start an empty worksheet.
        /// </summary>
        Store store = new Store();

        public PluginTests()
        {
            plugin.Initialize();
        }

        public void Dispose()
        {
            plugin.Dispose();
        }

        // Postfix terms: a plain word or number is an operand, "name/k" a function and "op:k" an
        // operator of k arguments.
        static Term[] T(string postfix)
        {
            // A separator only counts past the first character. For example, "el/2" gives function
            // el of 2 arguments, "-:1" the unary operator -, and "::2" (last colon at 1) the
            // operator : of 2, while "-1" and "nm" stay operands.
            return postfix.Split(' ').Select(w =>
            {
                int slash = w.LastIndexOf('/'), colon = w.LastIndexOf(':');
                if (slash > 0)
                    return new Term(w.Substring(0, slash), TermType.Function, int.Parse(w.Substring(slash + 1)));
                if (colon > 0)
                    return new Term(w.Substring(0, colon), TermType.Operator, int.Parse(w.Substring(colon + 1)));
                return new Term(w, TermType.Operand, 0);
            }).ToArray();
        }

        // Defines left:body in the worksheet, as the host does with the definition operator.
        void Define(string left, string body)
        {
            // Appending ::2 makes the left side and the body the two items of the : operator.
            // Preprocessing then stores a function named by the left side's text, with its items
            // as variables: "t x D/2" gives D(t,x), and a bare "nm" gives a variable.
            Computation.Preprocessing(Entry.Create(T(left + " " + body + " ::2")), store);
        }

        /// <summary>
        /// D(t,x) = [x2; -x1]: from x = [1;0] at t = 0 the solution is x1 = cos t, x2 = -sin t.
        /// </summary>
        const string D = "x 2 el/2 x 1 el/2 -:1 2 1 mat/4";
        /// <summary>
        /// G(t,z,px) = [px1 + z1; z2 - 2*z1]; CheckDae expects z1 = e^-t, z2 = 2e^-t and px1 =
        /// -e^-t, which make G zero with px1 = z1'.
        /// </summary>
        const string G = "px 1 el/2 z 1 el/2 +:2 z 2 el/2 2 z 1 el/2 *:2 -:2 2 1 mat/4";

        double[,] Manzhuk(params string[] args)
        {
            Term[] result = null;
            // The root's ArgsCount equals the number of argument term arrays, which picks the 5-,
            // 6- or 7-argument variant; a false return fails here, before result is read.
            Assert.True(plugin.ExpressionEvaluation(new Term("manzhuk", TermType.Function, args.Length), args.Select(T).ToArray(), ref store, ref result));
            // The plug-in answers with postfix terms, which are evaluated in the same store to get
            // the table as a matrix.
            var table = (TMatrix)Computation.NumericCalculation(Entry.Create(result), store).obj;
            var values = new double[table.unit.GetLength(0), table.unit.GetLength(1)];
            for (int i = 0; i < values.GetLength(0); i++)
                for (int j = 0; j < values.GetLength(1); j++)
                    values[i, j] = table.unit[i, j].obj.ToDouble();
            return values;
        }

        /// <summary>
        /// Reads the worksheet variable ier from the store that the solve worked on.
        /// </summary>
        double Ier => Computation.NumericCalculation(new Entry("ier"), store).obj.ToDouble();

        [Fact]
        public void InitializeLogsEachVariantAndDisposeDeletesTheLog()
        {
            string[] log = File.ReadAllLines(plugin.LogFile);

            Assert.Contains("[INFO ] SADEL, version 1.0.", log[0]);
            // Yesterday's date is accepted too, so a run that crosses midnight between Initialize
            // and this check still passes.
            Assert.True(log[0].Contains(DateTime.Today.ToLongDateString()) || log[0].Contains(DateTime.Today.AddDays(-1).ToLongDateString()), log[0]);
            // One log line per variant, each with its argument names.
            Assert.Contains(log, l => l.EndsWith("manzhuk(5) - (ics, tmin, tmax, intvls, D)."));
            Assert.Contains(log, l => l.EndsWith("manzhuk(6) - (ics, tmin, tmax, intvls, G, J1)."));
            Assert.Contains(log, l => l.EndsWith("manzhuk(7) - (ics, tmin, tmax, intvls, G, J1, J2)."));
            Assert.EndsWith("Successfully. 3 functions loaded.", log.Last());
            Assert.DoesNotContain(log, l => l.Contains("[ERROR]"));

            // Disposing here lets the test check that the log file is gone; the class's Dispose
            // then calls plugin.Dispose a second time.
            plugin.Dispose();
            Assert.False(File.Exists(plugin.LogFile));
        }

        [Theory]
        [InlineData("ENG")]
        [InlineData("DEU")]
        public void GetTermsHandledGivesOneVariantPerCountInEnglishForOtherLanguages(string language)
        {
            // DEU is expected to give the same English description as ENG.
            TermInfo[] terms = plugin.GetTermsHandled(new SessionProfile { CurrentLanguage = new Language { Abbr = language } });

            Assert.Equal(new[] { 5, 6, 7 }, terms.Select(t => t.ArgsCount));
            Assert.All(terms, t => Assert.Equal("manzhuk", t.Text));
            Assert.Equal("(ics, tmin, tmax, intvls, G, J1, J2).", terms[2].Description);
        }

        [Fact]
        public void OdeGivesCosineAndSineAtEachOutputTime()
        {
            Define("t x D/2", D);

            // With ics [1;0], tmin 0, tmax 10 and intvls 9, the table has intvls + 1 = 10 rows,
            // (10 - 0) / 10 = 1 apart, and 5 columns: t, x1, x2, x'1, x'2.
            double[,] sol = Manzhuk("1 0 2 1 mat/4", "0", "10", "9", "D");

            Assert.Equal(10, sol.GetLength(0));
            Assert.Equal(5, sol.GetLength(1));
            // The first row holds t = 0 and the initial values, with zeros in the derivative
            // columns.
            Assert.Equal(new double[] { 0, 1, 0, 0, 0 }, Enumerable.Range(0, 5).Select(j => sol[0, j]));
            for (int i = 1; i < 10; i++)
            {
                Assert.Equal(i, sol[i, 0], 1e-9);
                Assert.Equal(Math.Cos(i), sol[i, 1], 1e-4);
                Assert.Equal(-Math.Sin(i), sol[i, 2], 1e-4);
                // The last two columns hold D's values: x'1 = x2 and x'2 = -x1.
                Assert.Equal(sol[i, 2], sol[i, 3], 1e-4);
                Assert.Equal(-sol[i, 1], sol[i, 4], 1e-4);
            }
            // A normal solve leaves ier at 0.
            Assert.Equal(0, Ier);
        }

        [Fact]
        public void OdeTakesAnInlineDefinition()
        {
            // The fifth argument can itself be a definition expression instead of the name of one.
            double[,] sol = Manzhuk("1 0 2 1 mat/4", "0", "10", "9", "t x D/2 " + D + " ::2");

            Assert.Equal(Math.Cos(9), sol[9, 1], 1e-4);
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(2, 12)]
        public void RowsLandOnTheOutputTimesFromTmin(double tmin, double tmax)
        {
            Define("t x D/2", D);

            double[,] sol = Manzhuk("1 0 2 1 mat/4", tmin.ToString(), tmax.ToString(), "9", "D");

            // The rows start at tmin with a step of (tmax - tmin) / (intvls + 1), so the last row
            // is one step short of tmax. For tmin 2 and tmax 12 the step is 1, the rows are t =
            // 2..11, and x1 = cos(t - tmin) because ics hold at tmin.
            double step = (tmax - tmin) / 10;
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(tmin + i * step, sol[i, 0], 1e-9);
                Assert.Equal(Math.Cos(i * step), sol[i, 1], 1e-4);
            }
        }

        /// <summary>
        /// For intvls 4 over [0,5] there are 5 rows, one apart, and 4 columns: t, z1, z2 and px1.
        /// </summary>
        void CheckDae(double[,] sol)
        {
            Assert.Equal(new[] { 5, 4 }, new[] { sol.GetLength(0), sol.GetLength(1) });
            for (int i = 1; i < 5; i++)
            {
                Assert.Equal(i, sol[i, 0], 1e-9);
                Assert.Equal(Math.Exp(-i), sol[i, 1], 1e-3);
                Assert.Equal(2 * Math.Exp(-i), sol[i, 2], 1e-3);
                Assert.Equal(-Math.Exp(-i), sol[i, 3], 1e-3);
            }
            Assert.Equal(0, Ier);
        }

        [Fact]
        public void DaeWithJ1FormsDGdzByDifferences()
        {
            Define("t z px G/3", G);
            // J1 = [1;0] is dG/dpx1; dG/dz is not passed.
            Define("t z px J1/3", "1 0 2 1 mat/4");

            CheckDae(Manzhuk("1 2 2 1 mat/4", "0", "5", "4", "G", "J1"));

            // In a new worksheet (no ier written back), px1 + px1^3 = -z1 with two algebraic
            // components: px1 must satisfy G in every row.
            store = new Store();
            // G = [px1 + px1^3 + z1; z2 - 1; z3 - z1^2], where only the first row involves px.
            Define("t z px G/3", "px 1 el/2 px 1 el/2 3 ^:2 +:2 z 1 el/2 +:2 z 2 el/2 1 -:2 z 3 el/2 z 1 el/2 2 ^:2 -:2 3 1 mat/5");
            // J1 = [1 + 3*px1^2; 0; 0], again dG/dpx1.
            Define("t z px J1/3", "1 3 px 1 el/2 2 ^:2 *:2 +:2 0 0 3 1 mat/5");
            // ics [10;1;100] satisfy both algebraic rows (z2 = 1, z3 = 10^2); column 4 of the
            // result is px1.
            double[,] sol = Manzhuk("10 1 100 3 1 mat/5", "0", "5", "4", "G", "J1");
            for (int i = 1; i < 5; i++)
                Assert.Equal(0, sol[i, 4] + Math.Pow(sol[i, 4], 3) + sol[i, 1], 1e-5);
        }

        [Fact]
        public void DaeWithJ1AndJ2()
        {
            // G = [px1 + z1; z2 - z1 + px1]: the same solution, with px1 in the algebraic row.
            Define("t z px G/3", "px 1 el/2 z 1 el/2 +:2 z 2 el/2 z 1 el/2 -:2 px 1 el/2 +:2 2 1 mat/4");
            // J1 = [1;1] = dG/dpx1.
            Define("t z px J1/3", "1 1 2 1 mat/4");
            // J2 = dG/dz, row by row [1 0; -1 1], from G1 = px1 + z1 and G2 = z2 - z1 + px1.
            Define("t z px J2/3", "1 0 -1 1 2 2 mat/6");

            CheckDae(Manzhuk("1 2 2 1 mat/4", "0", "5", "4", "G", "J1", "J2"));
        }

        [Fact]
        public void WorksheetSettingsReachTheSolverAndIerIsWrittenBack()
        {
            Define("t x D/2", D);
            // With nm = 5 in the worksheet, ier reads 5 after the solve, so the plug-in reads this
            // setting from the store and writes ier back to it.
            Define("nm", "5");

            Manzhuk("1 0 2 1 mat/4", "0", "10", "9", "D");

            Assert.Equal(5, Ier);
        }

        [Fact]
        public void SingularMatrixAtTheMinimumStepEndsWithIer8()
        {
            Define("t z px G/3", G);
            Define("t z px J1/3", "1 0 2 1 mat/4");
            // The same problem as in DaeWithJ1FormsDGdzByDifferences, but with ier defined as 0 in
            // the worksheet, is expected to end with ier 8.
            Define("ier", "0");

            // Wait returns false if the solve has not finished within 60 seconds, which fails the
            // test instead of letting it hang.
            Assert.True(Task.Run(() => Manzhuk("1 2 2 1 mat/4", "0", "5", "4", "G", "J1")).Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(8, Ier);
        }

        [Fact]
        public void FailedStepAtTheMinimumStepEndsWithIer7AndTellsFout()
        {
            // x' = -x from 1, with equations that cannot be evaluated beyond t = 1 (nbad = 1).
            double[] z = { 0, 1 }, px = new double[2], z1 = new double[2], xp1 = new double[2], f = new double[2];
            double tkv = 0, tEnd = 0;
            int nbad = 0, ier = 0, endNcon = 0;

            // z[1] = 1 is the initial x. The equation callback and the output callback follow,
            // then null as the last argument.
            Solvers.manzhuk(z, px, z1, xp1, f, new double[3], new double[3], 0, 0, 2, 0, 1e-6, 0.1, 0.001, ref tkv, 1, 1, 3, 0, ref nbad, ref ier, new int[30],
                (double[] x, double[] p, double[] g, double[] j1, double[] j2, int n, int m, double t, double h, int ncon, ref int bad, int[] ip, object obj) =>
                {
                    // Any evaluation past t = 1 reports failure through bad, so no step can get
                    // beyond that point.
                    if (t > 1) bad = 1;
                    // g1 = p1 + x1, which gives x' = -x where G is zero.
                    g[1] = p[1] + x[1]; j1[2] = 1; j2[2] = 1;
                },
                (double[] x, double[] p, int n, int m, double t, double t0, double tk, double h, ref double next, int ncon, int[] ip, object obj) =>
                {
                    // Records ncon and t of the latest output call and sets the next output time
                    // to tk.
                    endNcon = ncon; tEnd = t; next = tk;
                }, null);

            Assert.Equal(7, ier);
            // The last output call is expected to carry ncon = -1 at t near 1.
            Assert.Equal(-1, endNcon);
            Assert.Equal(1, tEnd, 1e-5);
        }

        [Fact]
        public void CheckedMistakesThrowTheirMessages()
        {
            // Nothing is defined yet, so D cannot be found.
            Assert.Equal("D not defined.", Assert.Throws<Exception>(() => Manzhuk("1 0 2 1 mat/4", "0", "10", "9", "D")).Message);

            Define("t D1/1", "t");
            Define("t x D/2", D);
            Define("t z px G/3", G);
            Define("t z px J1/3", "1 0 2 1 mat/4");

            // D1 has one variable, not the two that D(t,x) needs.
            Assert.EndsWith("required form is D(t,x[,...]).", Assert.Throws<Exception>(() => Manzhuk("1 0 2 1 mat/4", "0", "10", "9", "D1")).Message);
            // A 3-row ics against D, which gives 2 rows.
            Assert.Equal("ics size not equal the D size.", Assert.Throws<Exception>(() => Manzhuk("1 0 0 3 1 mat/5", "0", "10", "9", "D")).Message);
            // The same ics against J1, which has 2 rows.
            Assert.Equal("ics size not equal the J1 rows.", Assert.Throws<Exception>(() => Manzhuk("1 0 0 3 1 mat/5", "0", "5", "4", "G", "J1")).Message);
        }

        [Fact]
        public void OtherTermsAreLeftToTheHost()
        {
            Term[] result = null;
            TNumber number = null;

            // No variant takes 4 arguments, so the call is declined.
            Assert.False(plugin.ExpressionEvaluation(new Term("manzhuk", TermType.Function, 4), new Term[4][], ref store, ref result));
            // manzhuk as an operand rather than a function is declined.
            Assert.False(plugin.ExpressionEvaluation(new Term("manzhuk", TermType.Operand, 0), new Term[0][], ref store, ref result));
            // A function other than manzhuk is left to the host.
            Assert.False(plugin.NumericEvaluation(new Term("sin", TermType.Function, 1), new TNumber[1], ref number));
            // manzhuk with 5 arguments gives true here even though every argument is null.
            Assert.True(plugin.NumericEvaluation(new Term("manzhuk", TermType.Function, 5), new TNumber[5], ref number));
        }
    }
}
