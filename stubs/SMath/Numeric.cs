// Stand-in for the host program's API (namespace SMath.Math.Numeric): only what src/ calls.
using System.Collections.Generic;
using System.Globalization;
using SMath.Manager;

namespace SMath.Math.Numeric
{
    /// <summary>A value: a real number or a matrix.</summary>
    public abstract class BaseEntry
    {
        /// <summary>Postfix terms that Entry.Create and NumericCalculation turn back into this value.</summary>
        public abstract Term[] ToTerms();
        public abstract double ToDouble();
    }

    public class TDouble : BaseEntry
    {
        public double D;

        public TDouble(double d)
        {
            D = d;
        }

        public override Term[] ToTerms()
        {
            return new[] { new Term(D.ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0) };
        }

        public override double ToDouble()
        {
            return D;
        }
    }

    public class TMatrix : BaseEntry
    {
        public TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        /// <summary>The elements row by row, then the two sizes and mat.</summary>
        public override Term[] ToTerms()
        {
            int rows = unit.GetLength(0), cols = unit.GetLength(1);
            var terms = new List<Term>();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    terms.AddRange(unit[i, j].obj.ToTerms());
            terms.AddRange(new TDouble(rows).ToTerms());
            terms.AddRange(new TDouble(cols).ToTerms());
            terms.Add(new Term("mat", TermType.Function, rows * cols + 2));
            return terms.ToArray();
        }

        public override double ToDouble()
        {
            throw new System.InvalidCastException("A matrix is not a number.");
        }
    }

    public class TNumber
    {
        public BaseEntry obj;

        public TNumber(BaseEntry obj)
        {
            this.obj = obj;
        }

        public static explicit operator TNumber(double d)
        {
            return new TNumber(new TDouble(d));
        }
    }

    public interface IPluginMathNumericEvaluation
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }
}
