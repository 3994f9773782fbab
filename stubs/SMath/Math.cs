// Stand-in for the host program's API (namespace SMath.Math): only what src/ calls. It evaluates
// numbers, matrices and worksheet functions; it has no parser, no symbolic maths and no units.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;

namespace SMath.Math
{
    public interface IPluginLowLevelEvaluation
    {
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
    }

    /// <summary>An expression tree node: an operand, or an operator or function over its items.</summary>
    public class Entry
    {
        public string Text { get; }
        public TermType Type { get; }
        public Entry[] Items { get; }
        public int ArgsCount => Items.Length;

        public Entry(string text) : this(text, TermType.Operand, new Entry[0]) { }

        public Entry(Term term) : this(term.Text, term.Type, new Entry[0]) { }

        public Entry(string text, TermType type, Entry[] items)
        {
            Text = text;
            Type = type;
            Items = items;
        }

        /// <summary>Builds the tree from terms in postfix order.</summary>
        public static Entry Create(Term[] terms)
        {
            var stack = new Stack<Entry>();
            foreach (Term term in terms)
            {
                var items = new Entry[term.ArgsCount];
                for (int i = items.Length - 1; i >= 0; i--)
                    items[i] = stack.Pop();
                stack.Push(new Entry(term.Text, term.Type, items));
            }
            return stack.Pop();
        }

        public override string ToString()
        {
            if (Type == TermType.Function)
                return Text + "(" + string.Join(",", Items.Select(e => e.ToString())) + ")";
            if (Type == TermType.Operator)
                return Items.Length == 1 ? Text + Items[0] : "(" + string.Join(Text, Items.Select(e => e.ToString())) + ")";
            return Text;
        }
    }

    /// <summary>A worksheet definition: a variable (no variables) or a function.</summary>
    public class Definition
    {
        public string Name { get; }
        public Term[] Variables { get; }
        public Entry Body { get; }
        public bool IsFunction => Variables.Length > 0;

        public Definition(string name, Term[] variables, Entry body)
        {
            Name = name;
            Variables = variables;
            Body = body;
        }
    }

    /// <summary>The worksheet's definitions; a function call's scope also sees its parent's.</summary>
    public class Store
    {
        private readonly List<Definition> _definitions = new List<Definition>();
        private readonly Store _parent;

        public Store() { }

        private Store(Store parent)
        {
            _parent = parent;
        }

        public int Count => _definitions.Count;

        public Definition this[int index] => _definitions[index];

        public bool IsDefined(Entry name, bool flag)
        {
            return Find(name.Text, name.ArgsCount) != null;
        }

        /// <summary>Replaces an earlier definition of the same name and number of variables.</summary>
        public void AddDefinition(Definition definition)
        {
            _definitions.RemoveAll(d => d.Name == definition.Name && d.Variables.Length == definition.Variables.Length);
            _definitions.Add(definition);
        }

        internal Definition Find(string name, int variables)
        {
            return _definitions.Find(d => d.Name == name && d.Variables.Length == variables) ?? _parent?.Find(name, variables);
        }

        internal Store Scope()
        {
            return new Store(this);
        }
    }

    public static class Computation
    {
        /// <summary>Stores a definition name:expr or f(a,b):expr; returns the entry.</summary>
        public static Entry Preprocessing(Entry entry, Store store)
        {
            if (entry.Type == TermType.Operator && entry.Text == ":")
            {
                Entry left = entry.Items[0];
                var variables = left.Items.Select(v => new Term(v.Text, TermType.Operand, 0)).ToArray();
                store.AddDefinition(new Definition(left.Text, variables, entry.Items[1]));
            }
            return entry;
        }

        public static TNumber NumericCalculation(Entry entry, Store store)
        {
            if (entry.Type == TermType.Operator)
            {
                TNumber[] operands = entry.Items.Select(e => NumericCalculation(e, store)).ToArray();
                if (operands.Length == 1 && entry.Text == "-")
                    return Apply("*", (TNumber)(-1.0), operands[0]);
                return Apply(entry.Text, operands[0], operands[1]);
            }

            if (entry.Type == TermType.Operand && double.TryParse(entry.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return (TNumber)d;

            TNumber[] args = entry.Items.Select(e => NumericCalculation(e, store)).ToArray();

            if (entry.Text == "mat" && entry.Type == TermType.Function)
            {
                int rows = (int)args[args.Length - 2].obj.ToDouble(), cols = (int)args[args.Length - 1].obj.ToDouble();
                var unit = new TNumber[rows, cols];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        unit[i, j] = args[i * cols + j];
                return new TNumber(new TMatrix(unit));
            }

            if (entry.Text == "el" && entry.Type == TermType.Function)
            {
                var matrix = (TMatrix)args[0].obj;
                int i = (int)args[1].obj.ToDouble() - 1;
                int j = args.Length > 2 ? (int)args[2].obj.ToDouble() - 1 : 0;
                return matrix.unit[i, j];
            }

            Definition def = store.Find(entry.Text, args.Length);
            if (def == null)
                throw new Exception(entry.Text + " not defined.");

            // Each argument is bound to the definition's variable of the same position.
            Store scope = store.Scope();
            for (int i = 0; i < args.Length; i++)
                scope.AddDefinition(new Definition(def.Variables[i].Text, new Term[0], Entry.Create(args[i].obj.ToTerms())));
            return NumericCalculation(def.Body, scope);
        }

        private static TNumber Apply(string op, TNumber a, TNumber b)
        {
            var ma = a.obj as TMatrix;
            var mb = b.obj as TMatrix;

            if (ma != null && mb != null && op == "*")
            {
                int rows = ma.unit.GetLength(0), inner = ma.unit.GetLength(1), cols = mb.unit.GetLength(1);
                var product = new TNumber[rows, cols];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        double sum = 0;
                        for (int k = 0; k < inner; k++)
                            sum += ma.unit[i, k].obj.ToDouble() * mb.unit[k, j].obj.ToDouble();
                        product[i, j] = (TNumber)sum;
                    }
                return new TNumber(new TMatrix(product));
            }

            // Elementwise: two matrices of one size, or a number with a matrix.
            TMatrix shape = ma ?? mb;
            if (shape != null)
            {
                var unit = new TNumber[shape.unit.GetLength(0), shape.unit.GetLength(1)];
                for (int i = 0; i < unit.GetLength(0); i++)
                    for (int j = 0; j < unit.GetLength(1); j++)
                        unit[i, j] = Apply(op, ma != null ? ma.unit[i, j] : a, mb != null ? mb.unit[i, j] : b);
                return new TNumber(new TMatrix(unit));
            }

            double x = a.obj.ToDouble(), y = b.obj.ToDouble();
            switch (op)
            {
                case "+": return (TNumber)(x + y);
                case "-": return (TNumber)(x - y);
                case "*": return (TNumber)(x * y);
                case "/": return (TNumber)(x / y);
                case "^": return (TNumber)System.Math.Pow(x, y);
            }
            throw new Exception(op + " not defined.");
        }
    }
}
