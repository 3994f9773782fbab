// Stand-in for the host program's API (namespace SMath.Manager): only what src/ calls.
using SMath.Controls;

namespace SMath.Manager
{
    public enum TermType { Operand, Operator, Function }

    /// <summary>One token of an expression in postfix order.</summary>
    public class Term
    {
        public static readonly Term Empty = new Term("", TermType.Operand, 0);

        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }

        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public override bool Equals(object obj)
        {
            return obj is Term t && t.Text == Text && t.Type == Type && t.ArgsCount == ArgsCount;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Text, Type, ArgsCount);
        }
    }

    public enum ArgumentSections { ColumnVector, RealNumber, Function }

    public enum FunctionSections { Unknown }

    public class ArgumentInfo
    {
        public ArgumentInfo(ArgumentSections section)
        {
        }
    }

    /// <summary>What the host shows of a function that a plug-in handles.</summary>
    public class TermInfo
    {
        public string Text { get; }
        public string Description { get; }
        public int ArgsCount { get; }

        public TermInfo(string text, TermType type, string description, FunctionSections section, bool flag, params ArgumentInfo[] arguments)
        {
            Text = text;
            Description = description;
            ArgsCount = arguments.Length;
        }
    }

    public interface IPlugin
    {
        void Initialize();
    }

    public interface IPluginHandleEvaluation
    {
        TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
    }
}
