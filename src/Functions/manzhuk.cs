/*
 * Solves an initial value problem for the worksheet function manzhuk, starting from the ics vector
 * at tmin and returning a table of time, z and px values at evenly spaced output times.
 * ExpressionEvaluation resolves the user functions passed as arguments and probes them once to
 * learn the sizes n and m. It then reads tuning values from the worksheet and hands static 1-based
 * arrays to Solvers.manzhuk together with the callbacks fcttask and outtask. fcttask turns those
 * arrays into matrices, evaluates the user functions and writes residuals and Jacobians back,
 * while outtask copies points at each output time into the table held by SolveContext. Every
 * solver array and scalar is static, so all instances and all calls share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using TNumber = SMath.Math.Numeric.TNumber;

namespace SADEL.Functions
{
    /// <summary>
    /// Plugin.Initialize creates one instance per value in Arguments, and each instance handles the
    /// 5, 6 or 7 argument form of manzhuk. The constructor argument becomes the term's argument
    /// count.
    /// </summary>
    public class manzhuk : IFunction
    {
        /// <summary>
        /// Holds the current state for the solver, used from index 1 to n; index 0 is never written
        /// in this file, so n can be at most 49 for these 50-element arrays.
        /// </summary>
        static double[] z = new double[50];
        /// <summary>
        /// Second vector exchanged with the solver, 1-based like z; fcttask reads its first m
        /// entries and outtask copies them into the table after the n values of z.
        /// </summary>
        static double[] px = new double[50];
        /// <summary>
        /// Filled with the absolute values of the initial state before the solve.
        /// </summary>
        static double[] z1 = new double[50];
        static double[] xp1 = new double[50];
        /// <summary>
        /// Residual vector written by fcttask for indices 1 to n.
        /// </summary>
        static double[] f = new double[50];
        static int[] ip = new int[10000];
        /// <summary>
        /// Jacobians are stored row by row, element (i, j) at i*n+j with i and j starting at 1.
        /// For n=m=49 the top index is 49*49+49=2450, which is within 2500.
        /// </summary>
        static double[] rj1 = new double[2500];
        /// <summary>
        /// Uses the same 1-based row-block layout as rj1 for the n by n matrix returned by J2, and
        /// is only written in the 7-argument form.
        /// </summary>
        static double[] rj2 = new double[2500];

        /// <summary>
        /// Plugin.Initialize reads this array by reflection and passes each value to the
        /// constructor, so it decides which argument counts manzhuk accepts.
        /// </summary>
        public static int[] Arguments = new int[] { 5, 6, 7 };

        /// <summary>
        /// Problem sizes and solver settings shared by ExpressionEvaluation, the callbacks and the
        /// solver: n is the length of z and m the length of px, while nm, ncon, nbad and ier come
        /// from defaults or worksheet variables before each solve.
        /// </summary>
        static int n, m, nm, ncon, nbad, ier;
        /// <summary>
        /// tstartp, tendp and deltatp describe the output grid, tkp is the next output time outtask
        /// waits for, and tkv hands that time back to the solver.
        /// </summary>
        static double tkp, deltatp, tstartp, tendp, t, t0, tk, eps, hmn, hmx, h, tkv;
        /// <summary>
        /// Time seen by the previous outtask call, used to notice when a step has jumped past an
        /// output time.
        /// </summary>
        static double tlast;

        #region Fields
        /// <summary>
        /// Term carrying the function name and argument count; Plugin matches evaluation requests
        /// against it through Info.
        /// </summary>
        Term _info;
        #endregion

        /// <summary>
        /// Signature hints per language for each form; the text is the same in all four languages.
        /// </summary>
        private Utilities.KeyValueList<string, string> _description5;
        private Utilities.KeyValueList<string, string> _description6;
        private Utilities.KeyValueList<string, string> _description7;

        /// <summary>
        /// childCount is the number of arguments this instance stands for, one of the values in
        /// Arguments.
        /// </summary>
        public manzhuk(int childCount)
        {
            _description5 = new Utilities.KeyValueList<string, string>();
            _description5.Add("ENG", "(ics, tmin, tmax, intvls, D).");
            _description5.Add("RUS", "(ics, tmin, tmax, intvls, D).");
            _description5.Add("UKR", "(ics, tmin, tmax, intvls, D).");
            _description5.Add("BEL", "(ics, tmin, tmax, intvls, D).");

            _description6 = new Utilities.KeyValueList<string, string>();
            _description6.Add("ENG", "(ics, tmin, tmax, intvls, G, J1).");
            _description6.Add("RUS", "(ics, tmin, tmax, intvls, G, J1).");
            _description6.Add("UKR", "(ics, tmin, tmax, intvls, G, J1).");
            _description6.Add("BEL", "(ics, tmin, tmax, intvls, G, J1).");

            _description7 = new Utilities.KeyValueList<string, string>();
            _description7.Add("ENG", "(ics, tmin, tmax, intvls, G, J1, J2).");
            _description7.Add("RUS", "(ics, tmin, tmax, intvls, G, J1, J2).");
            _description7.Add("UKR", "(ics, tmin, tmax, intvls, G, J1, J2).");
            _description7.Add("BEL", "(ics, tmin, tmax, intvls, G, J1, J2).");

            _info = new Term("manzhuk", TermType.Function, childCount);
        }

        /// <summary>
        /// Callback that gives the solver residuals and Jacobians at time t for the current z and
        /// px. The solver's 1-based arrays are copied into column matrices, placed into the first
        /// argument slots of the user functions, and evaluated numerically against the worksheet
        /// definitions in the store.
        /// </summary>
        private static void fcttask(double[] z, double[] px, double[] f, double[] rj1, double[] rj2, int n, int m, double t,
 double h, int ncon, ref int nbad, int[] ip, object obj)
        {
            // The solver hands the SolveContext built in ExpressionEvaluation back through obj.
            SolveContext ctx = (SolveContext)obj;
            Store store = ctx.store;

            // The time is converted once and reused as the first argument of every function called
            // below.
            Entry tentry = Entry.Create(((TNumber)t).obj.ToTerms());

            // z[1..n] becomes a column vector with rows 0..n-1, and px is copied the same way
            // below.
            TMatrix zz = new TMatrix(new TNumber[n, 1]);
            for (int i = 1; i <= n; i++)
            {
                zz.unit.SetValue((TNumber)z[i], i - 1, 0);
            }

            Entry zzentry = Entry.Create(zz.ToTerms());

            // Residual form: G returns f directly, and J1, plus J2 when given, supply the
            // Jacobians.
            if (ctx.rj1used)
            {

                TMatrix pxpx = new TMatrix(new TNumber[m, 1]);
                for (int i = 1; i <= m; i++)
                {
                    pxpx.unit.SetValue((TNumber)px[i], i - 1, 0);
                }

                Entry pxpxentry = Entry.Create(pxpx.ToTerms());

                // Only the first three argument slots are replaced; any extra arguments after t, z
                // and px keep their expressions from the worksheet.
                ctx.G.Items[0] = tentry;
                ctx.G.Items[1] = zzentry;
                ctx.G.Items[2] = pxpxentry;

                TMatrix retF = (TMatrix)Computation.NumericCalculation(ctx.G, store).obj;

                for (int i = 1; i <= n; i++)
                {
                    f[i] = retF.unit[i - 1, 0].obj.ToDouble();
                }

                ctx.J1.Items[0] = tentry;
                ctx.J1.Items[1] = zzentry;
                ctx.J1.Items[2] = pxpxentry;

                TMatrix retJ1 = (TMatrix)Computation.NumericCalculation(ctx.J1, store).obj;

                for (int i = 1; i <= n; i++)
                {
                    for (int j = 1; j <= m; j++)
                    {
                        // J1 must return n rows by m columns. Each row i is stored as a block
                        // starting at offset i*n, as the solver reads it.
                        rj1[i * n + j] = retJ1.unit[i - 1, j - 1].obj.ToDouble();
                    }
                }

                // J2 is read as an n by n matrix into the same row-block layout as rj1.
                if (ctx.rj2used)
                {
                    ctx.J2.Items[0] = tentry;
                    ctx.J2.Items[1] = zzentry;
                    ctx.J2.Items[2] = pxpxentry;

                    TMatrix retJ2 = (TMatrix)Computation.NumericCalculation(ctx.J2, store).obj;

                    for (int i = 1; i <= n; i++)
                    {
                        for (int j = 1; j <= n; j++)
                        {
                            rj2[i * n + j] = retJ2.unit[i - 1, j - 1].obj.ToDouble();
                        }
                    }
                }
            }
            else
            {
                // Explicit form D(t,x): only t and z are passed and the residual is px minus D, so
                // with px[1]=3 and D giving 2 in row 0, f[1] is 1.
                ctx.G.Items[0] = tentry;
                ctx.G.Items[1] = zzentry;

                TMatrix retF = (TMatrix)Computation.NumericCalculation(ctx.G, store).obj;

                for (int i = 1; i <= n; i++)
                {
                    f[i] = px[i] - retF.unit[i - 1, 0].obj.ToDouble();
                }

                // With no user Jacobians, rj1 gets a unit pattern: 1 where i equals j and 0
                // elsewhere, for indices up to m, which equals n in this form.
                for (int i = 1; i <= n; i++)
                {
                    for (int j = 1; j <= m; j++)
                    {
                        rj1[j * n + i] = i == j ? 1 : 0;
                    }
                }
            }
        }

        /// <summary>
        /// Output callback: it records the point at each output time in ctx.sol and sets tkv to the
        /// next output time. Output times are tstartp plus multiples of deltatp, and row 0 is
        /// filled by ExpressionEvaluation before the solve.
        /// </summary>
        private static void outtask(double[] z, double[] px, int n, int m, double t, double t0, double tk, double h, ref double tkv, int ncon, int[] ip, object obj)
        {
            SolveContext ctx = (SolveContext)obj;

            // When ncon is 0 the target is reset to the first output time after tmin, since row 0
            // already holds the start point.
            if (ncon == 0)
            {
                tkp = tstartp + deltatp;
            }

            // Points past tmax are not recorded and change neither the target nor tlast.
            if (t > tendp)
            {
                return;
            }

            // A point counts if it hits the target exactly or if the last step crossed it, from
            // tlast below tkp to t above. The stored values then belong to t, not to tkp.
            if (t == tkp || (t > tkp && tlast < tkp))
            {
                // The row is the number of output steps from tmin, rounded. Rows that would fall
                // outside sol are dropped, but the target still advances.
                int iter = (int)Math.Round((t - tstartp) / deltatp);
                // With tmin=0 and deltatp=2, a step that crosses 4 and lands at t=4.01 gives
                // round(2.005)=2, so it fills row 2.
                if (iter < ctx.sol.GetLength(0))
                {
                    ctx.sol[iter, 0] = t;
                    for (int i = 0; i < n; i++)
                        ctx.sol[iter, i + 1] = z[i + 1];
                    for (int i = 0; i < m; i++)
                        ctx.sol[iter, i + n + 1] = px[i + 1];
                }

                tkp += deltatp;
            }

            tlast = t;
            // The solver stops its next step on tkv, which it resets before every attempt.
            tkv = tkp;
        }

        #region IFunction Implementation
        /// <summary>
        /// Chooses the signature hint and argument kinds by this instance's argument count: 6 adds
        /// J1, 7 adds J1 and J2, and any other count falls back to the 5-argument form. The English
        /// text is taken first and replaced when an entry matches lang, so an unknown language gets
        /// English.
        /// </summary>
        public TermInfo GetTermInfo(string lang)
        {
            string description = string.Empty;
            List<ArgumentInfo> ai = new List<ArgumentInfo>();

            switch (_info.ArgsCount)
            {
                case 6:
                    description = _description6.Find(x => x.Key.Equals("ENG")).Value;
                    foreach (var pair in _description6)
                    {
                        if (pair.Key.Equals(lang))
                        {
                            description = pair.Value;
                        }
                    }
                    ai.AddRange(new ArgumentInfo[] { 
                        new ArgumentInfo(ArgumentSections.ColumnVector),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.Function),
                        new ArgumentInfo(ArgumentSections.Function)
                    });
                    break;
                case 7:
                    description = _description7.Find(x => x.Key.Equals("ENG")).Value;
                    foreach (var pair in _description7)
                    {
                        if (pair.Key.Equals(lang))
                        {
                            description = pair.Value;
                        }
                    }
                    ai.AddRange(new ArgumentInfo[] { 
                        new ArgumentInfo(ArgumentSections.ColumnVector),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.Function),
                        new ArgumentInfo(ArgumentSections.Function),
                        new ArgumentInfo(ArgumentSections.Function)
                    });
                    break;
                default:
                    description = _description5.Find(x => x.Key.Equals("ENG")).Value;
                    foreach (var pair in _description5)
                    {
                        if (pair.Key.Equals(lang))
                        {
                            description = pair.Value;
                        }
                    }
                    ai.AddRange(new ArgumentInfo[] { 
                        new ArgumentInfo(ArgumentSections.ColumnVector),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.RealNumber),
                        new ArgumentInfo(ArgumentSections.Function),
                    });
                    break;
            }

            return new TermInfo(_info.Text, _info.Type, description, FunctionSections.Unknown, true, ai.ToArray());
        }

        /// <summary>
        /// Evaluates a manzhuk call whose args hold ics, tmin, tmax, intvls and the user functions
        /// as unevaluated terms. It resolves each function to a callable entry, probes sizes, sets
        /// the solver settings, runs Solvers.manzhuk and returns the collected table as a matrix
        /// with one row per output time.
        /// </summary>
        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            var store = context;

            // Numeric arguments are preprocessed here but only evaluated after the function
            // arguments have been checked.
            Entry icsentry = Computation.Preprocessing(Entry.Create(args[0]), store);
            Entry tminentry = Computation.Preprocessing(Entry.Create(args[1]), store);
            Entry tmaxentry = Computation.Preprocessing(Entry.Create(args[2]), store);
            Entry intvlsentry = Computation.Preprocessing(Entry.Create(args[3]), store);
            Entry gfunc = Entry.Create(args[4]);

            // An inline definition such as D(t,x):expression is preprocessed as a whole, and only
            // its left side, the function head, is kept to be called.
            if (gfunc.Type == TermType.Operator && gfunc.Text == ":")
            {
                Entry ge = gfunc.Items[0];
                Computation.Preprocessing(gfunc, store);
                gfunc = ge;
            }

            // A bare name is looked up among the store's function definitions and rebuilt as a
            // call whose arguments are the definition's own variable names; an unknown name raises
            // an error.
            if (gfunc.Type == TermType.Operand)
            {
                var def = Enumerable.Range(0, store.Count).Select(n => store[n]).ToList().Find(d => d.Name.Equals(gfunc.Text) && d.IsFunction);
                if (def == null)
                    throw new Exception(gfunc + " not defined.");
                gfunc = new Entry(gfunc.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
            }

            // D needs at least t and x, and G, checked below, needs t, z and px.
            if (gfunc.ArgsCount < 2)
                throw new Exception(gfunc + " - required form is D(t,x[,...]).");

            // The form depends on how many arguments were passed: 6 or 7 means residual form with
            // J1, and 7 adds J2.
            bool rj1used = (args.GetLength(0) == 6 || args.GetLength(0) == 7);
            bool rj2used = (args.GetLength(0) == 7);

            if (rj1used && gfunc.ArgsCount < 3)
                throw new Exception(gfunc + " - required form is G(t,z,px[,...]).");

            Entry j1func = new Entry(Term.Empty);
            if (rj1used)
            {
                j1func = Entry.Create(args[5]);

                if (j1func.Type == TermType.Operator && j1func.Text == ":")
                {
                    Entry je = j1func.Items[0];
                    Computation.Preprocessing(j1func, store);
                    j1func = je;
                }

                if (j1func.Type == TermType.Operand)
                {
                    var def = Enumerable.Range(0, store.Count).Select(n => store[n]).ToList().Find(d => d.Name.Equals(j1func.Text) && d.IsFunction);
                    if (def == null)
                        throw new Exception(j1func + " not defined.");
                    j1func = new Entry(j1func.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
                }

                if (j1func.ArgsCount < 3)
                    throw new Exception(j1func + " - required form is J1(t,z,px[,...]).");
            }

            Entry j2func = new Entry(Term.Empty);
            if (rj2used)
            {
                j2func = Entry.Create(args[6]);

                if (j2func.Type == TermType.Operator && j2func.Text == ":")
                {
                    Entry je = j2func.Items[0];
                    Computation.Preprocessing(j2func, store);
                    j2func = je;
                }

                if (j2func.Type == TermType.Operand)
                {
                    var def = Enumerable.Range(0, store.Count).Select(n => store[n]).ToList().Find(d => d.Name.Equals(j2func.Text) && d.IsFunction);
                    if (def == null)
                        throw new Exception(j2func + " not defined.");
                    j2func = new Entry(j2func.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
                }

                if (j2func.ArgsCount < 3)
                    throw new Exception(j2func + " - required form is J2(t,z,px[,...]).");
            }

            var icsevaluated = ((TMatrix)Computation.NumericCalculation(icsentry, store).obj);
            int icsrows = icsevaluated.unit.GetLength(0);

            // J1 is probed at t=0 with ics in both the z and px slots, so it must accept an
            // n-vector for px. Its row count must equal the length of ics, and its column count
            // sets m.
            if (rj1used)
            {
                j1func.Items[0] = new Entry("0");
                j1func.Items[1] = icsentry;
                j1func.Items[2] = icsentry;
                var j1evaluated = ((TMatrix)Computation.NumericCalculation(j1func, context).obj);

                int j1rows = j1evaluated.unit.GetLength(0);
                int j1cols = j1evaluated.unit.GetLength(1);

                if (icsrows != j1rows)
                {
                    throw new Exception("ics size not equal the J1 rows.");
                }

                n = j1rows;
                m = j1cols;
            }
            else
            {
                // In the D form, D is probed at t=0 with ics, and n and m both take its row count.
                gfunc.Items[0] = new Entry("0");
                gfunc.Items[1] = icsentry;
                var gevaluated = ((TMatrix)Computation.NumericCalculation(gfunc, context).obj);

                int grows = gevaluated.unit.GetLength(0);

                if (icsrows != grows)
                {
                    throw new Exception("ics size not equal the D size.");
                }

                n = grows;
                m = grows;
            }

            tstartp = Computation.NumericCalculation(tminentry, store).obj.ToDouble();
            tendp = Computation.NumericCalculation(tmaxentry, context).obj.ToDouble();
            // intvls plus one gives the number of table rows: with tmin=0, tmax=10 and intvls=4,
            // deltaI is 5 and deltatp is 2, so the rows hold t=0, 2, 4, 6 and 8.
            double deltaI = Computation.NumericCalculation(intvlsentry, context).obj.ToDouble() + 1;

            deltatp = (tendp - tstartp) / deltaI;
            t0 = tstartp;
            tk = tendp;

            // The solver arrays are filled from index 1.
            for (int i = 1; i <= n; i++)
            {
                z[i] = icsevaluated.unit[i - 1, 0].obj.ToDouble();
                z1[i] = Math.Abs(z[i]);
            }

            // Each setting has a default that a worksheet variable of the same name replaces when
            // defined. eps, hmn and hmx are read as reals, while nm, ncon, nbad and ier are
            // truncated to int.
            eps = 0.001;
            Entry vareps = new Entry("eps");
            if (store.IsDefined(vareps, false))
            {
                eps = Computation.NumericCalculation(vareps, store).obj.ToDouble();
            }

            hmn = 0.0000000001;
            Entry varhmn = new Entry("hmn");
            if (store.IsDefined(varhmn, false))
            {
                hmn = Computation.NumericCalculation(varhmn, store).obj.ToDouble();
            }

            // The default largest step is half an output interval, which is 1 in the example
            // above.
            hmx = deltatp / 2.0;
            Entry varhmx = new Entry("hmx");
            if (store.IsDefined(varhmx, false))
            {
                hmx = Computation.NumericCalculation(varhmx, store).obj.ToDouble();
            }

            nm = 3;
            Entry varnm = new Entry("nm");
            if (store.IsDefined(varnm, false))
            {
                nm = (int)Computation.NumericCalculation(varnm, store).obj.ToDouble();
            }

            ncon = 0;
            Entry varncon = new Entry("ncon");
            if (store.IsDefined(varncon, false))
            {
                ncon = (int)Computation.NumericCalculation(varncon, store).obj.ToDouble();
            }

            nbad = 0;
            Entry varnbad = new Entry("nbad");
            if (store.IsDefined(varnbad, false))
            {
                nbad = (int)Computation.NumericCalculation(varnbad, store).obj.ToDouble();
            }

            // ier defaults to 0 when J2 is supplied and to -1 otherwise.
            ier = rj2used ? 0 : -1;
            Entry varier = new Entry("ier");
            if (store.IsDefined(varier, false))
            {
                ier = (int)Computation.NumericCalculation(varier, store).obj.ToDouble();
            }

            // Columns are t, then the n values of z, then the m values of px. Row 0 gets tmin and
            // the initial z here, and its px columns stay 0.
            double[,] sol = new double[(int)deltaI, n + m + 1];

            sol[0, 0] = tstartp;
            for (int i = 0; i < n; i++)
            {
                sol[0, i + 1] = z[i + 1];
            }

            // ctx carries the function entries, the form flags and this same sol array to both
            // callbacks.
            SolveContext ctx = new SolveContext(gfunc, rj1used, rj2used, j1func, j2func, sol, ref store);

            // fcttask and outtask are wrapped in the solver's delegate types, and both cast their
            // object parameter back to ctx.
            Solvers.manzhuk(z, px, z1, xp1, f, rj1, rj2, t, t0, tk, h, hmn, hmx, eps, ref tkv, n, m, nm, ncon, ref nbad, ref ier, ip, new Solvers.fctddlg(fcttask), new Solvers.outdlg(outtask), ctx);

            // The final ier becomes a worksheet variable named ier, which a later call picks up as
            // its starting value.
            Definition ierDef = new Definition("ier", new Term[] { }, Entry.Create(((TNumber)ier).obj.ToTerms()));
            store.AddDefinition(ierDef);

            // Rows that outtask never reached keep zeros.
            TMatrix table = new TMatrix(new TNumber[(int)deltaI, n + m + 1]);
            for (int i = 0; i < (int)deltaI; i++)
            {
                for (int j = 0; j < n + m + 1; j++)
                {
                    table.unit.SetValue((TNumber)ctx.sol[i, j], i, j);
                }
            }

            result = table.ToTerms();

            return true;
        }

        /// <summary>
        /// Only the symbolic path is used; this returns true without changing result.
        /// </summary>
        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            return true;
        }

        public Term Info
        {
            get { return _info; }
        }
        #endregion

        /// <summary>
        /// State passed to the callbacks through the solver's object parameter: the function
        /// entries whose first argument slots the callbacks overwrite, the form flags, the output
        /// table and the store used for evaluation.
        /// </summary>
        public class SolveContext
        {
            public bool rj1used, rj2used;
            public double[,] sol;
            public Entry G, J1, J2;
            public Store store;

            public SolveContext(Entry G, bool rj1used, bool rj2used, Entry J1, Entry J2, double[,] sol, ref Store store)
            {
                this.G = G;
                this.J1 = J1;
                this.J2 = J2;
                this.rj1used = rj1used;
                this.rj2used = rj2used;
                this.sol = sol;
                this.store = store;
            }
        }
    }
}
