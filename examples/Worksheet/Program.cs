// Does the host program's part for one worksheet: loads the plug-in, lists its functions and
// evaluates manzhuk([1;0], 0, 10, 9, D) with D(t,x) = [x[2]; -x[1]].
using System;
using System.Globalization;
using System.Linq;
using SADEL;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

static Term Operand(string text) => new Term(text, TermType.Operand, 0);
static Term Function(string text, int args) => new Term(text, TermType.Function, args);

var plugin = new Plugin();
plugin.Initialize();

var session = new SessionProfile { CurrentLanguage = new Language { Abbr = "ENG" } };
foreach (TermInfo info in plugin.GetTermsHandled(session))
    Console.WriteLine($"{info.Text}, {info.ArgsCount} arguments: {info.Description}");

// D(t,x) = [x[2]; -x[1]] as postfix terms: x 2 el(2) x 1 el(2) -(1) 2 1 mat(4).
var store = new Store();
store.AddDefinition(new Definition("D", new[] { Operand("t"), Operand("x") }, Entry.Create(new[] {
    Operand("x"), Operand("2"), Function("el", 2),
    Operand("x"), Operand("1"), Function("el", 2), new Term("-", TermType.Operator, 1),
    Operand("2"), Operand("1"), Function("mat", 4) })));

// manzhuk([1;0], 0, 10, 9, D): one postfix term array per argument.
Term[][] arguments = {
    new[] { Operand("1"), Operand("0"), Operand("2"), Operand("1"), Function("mat", 4) },
    new[] { Operand("0") },
    new[] { Operand("10") },
    new[] { Operand("9") },
    new[] { Operand("D") },
};
Term[] result = null;
plugin.ExpressionEvaluation(Function("manzhuk", 5), arguments, ref store, ref result);

var table = (TMatrix)Computation.NumericCalculation(Entry.Create(result), store).obj;
Console.WriteLine("t, x1, x2, x'1, x'2:");
for (int i = 0; i < table.unit.GetLength(0); i++)
    Console.WriteLine(string.Join("  ", Enumerable.Range(0, table.unit.GetLength(1))
        .Select(j => table.unit[i, j].obj.ToDouble().ToString("F6", CultureInfo.InvariantCulture))));
Console.WriteLine("ier = " + Computation.NumericCalculation(new Entry("ier"), store).obj.ToDouble());

plugin.Dispose();
