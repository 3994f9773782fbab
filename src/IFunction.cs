/*
 * Contract that lets Plugin list a worksheet function's signature and pass symbolic and numeric
 * evaluation to it.
 */
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace SADEL
{
    public interface IFunction
    {
        Term Info { get; }
        TermInfo GetTermInfo(string lang);
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
    }
}
