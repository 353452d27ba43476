/*
 * Exercises the common library directly: the formula interpreter with one variable, x = 3,
 * spectrum order tolerances built from fixed and formula steps, the file logger's priority filter,
 * the HTML5 help provider's language fallback, and the 2D regressions. Each test builds its own
 * input, writing into a fresh temporary folder where files are needed, and checks the results
 * either through return values or through the lines collected by TestLogger.
 */
using System;
using System.IO;
using System.Linq;
using MSXML2;
using Xunit;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.HelpProvider;
using Zenlelio.DortaRa.InvoluteNX.Common.Logger;

namespace InvoluteNX.Tests
{
    /// <summary>
    /// The tests share no state; every test creates its own interpreter, logger or folder.
    /// </summary>
    public class CommonLibraryTests
    {
        /// <summary>
        /// A single variable, x with the value 3.0, is pushed; formulas refer to it as $x.
        /// </summary>
        private static TInterpreter Interpreter(TestLogger ALogger)
        {
            var variables = new TVariableList();
            variables.Push(new TVariable("x", 3.0));
            return new TInterpreter(variables, null, ALogger);
        }

        private static string TempDirectory()
        {
            // The "N" format gives 32 hex digits without hyphens, which keeps the folder name
            // plain.
            string dir = Path.Combine(Path.GetTempPath(), "inx" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Interpreter_evaluates_formulas_with_variables_and_functions()
        {
            var interpreter = Interpreter(new TestLogger());

            // Arguments are separated by semicolons: Max(1; 3; 2) is 3, times 2 gives 6, and
            // adding Abs(-2.5) = 2.5 gives 8.5.
            Assert.True(interpreter.EvalExpression("Max(1; $x; 2) * 2 + Abs(-2.5)", out double value, double.NaN));
            Assert.Equal(8.5, value, 12);
            // The list is flattened into Mean, so Mean(2; 4; 6) is 4; adding Min = 2.5 and
            // RoundUp(1.2) = 2 gives 8.5.
            Assert.True(interpreter.EvalExpression("Mean(2; [4; 6]) + Min(4; 2.5) + RoundUp(1.2)", out value, double.NaN));
            Assert.Equal(8.5, value, 12);
            // x is 3, which is greater than 2, so the then: branch is chosen and returns the text
            // 'big'.
            Assert.True(interpreter.EvalExpression("If($x > 2; then: 'big'; else: 'small')", out string text, ""));
            Assert.Equal("big", text);
            // Text in braces is evaluated and substituted into the surrounding string.
            Assert.Equal("x is 3 mm", interpreter.GetText("x is {$x} mm"));
            // The default of -1.0 applies only when the variable is not found.
            Assert.Equal(3.0, interpreter.GetValueOfVariable("$x", -1.0));
        }

        [Fact]
        public void Interpreter_reports_a_malformed_formula()
        {
            var logger = new TestLogger();
            var interpreter = Interpreter(logger);

            // A failed parse returns false, leaves the default -1.0 in the out value, and logs an
            // ERROR line.
            Assert.False(interpreter.EvalExpression("(1 + $x", out double value, -1.0));
            Assert.Equal(-1.0, value);
            Assert.Contains(logger.Lines, line => line.StartsWith("ERROR") && line.Contains("')' missing"));
            // An unknown function name fails in the same way as a malformed formula.
            Assert.False(interpreter.EvalExpression("Unknown(2)", out value, -1.0));
        }

        [Fact]
        public void Spectrum_orders_are_rated_against_fixed_and_formula_tolerances()
        {
            var doc = new DOMDocument60();
            // Orders 1 and 2 have a fixed tolerance of 5, and orders 3 to 5 have a tolerance of
            // $Order * 2, so order 3 gets 6 and order 4 gets 8; order 6 is covered by no step.
            Assert.True(doc.loadXML(@"<r><tolerance><order_tolerance><step order='1,2' value='5'/>
                <step order='3-5'><formula value='$Order * 2'/></step></order_tolerance></tolerance>
                <feature><values><value index='1'>4</value><value index='3'>7</value><value index='4'>7</value><value index='6'>99</value></values></feature></r>"));

            CommonTolerance.SetSpectrumOrderToleranceRating(doc.selectSingleNode("r/feature"), doc.selectSingleNode("r/tolerance"), 10, true);

            var values = doc.selectNodes("r/feature/values/value").Cast<IXMLDOMNode>().ToList();
            // Value 4 is within 5, and value 7 is within 8. Value 7 exceeds 6, so only order 3 is
            // marked ooT, and order 6 is neither given a tolerance nor rated.
            Assert.Equal(new[] { "5", "6", "8", "" }, values.Select(v => v.GetAttributeValue("tolerance", "")));
            Assert.Equal(new[] { "", "yes", "", "" }, values.Select(v => v.GetAttributeValue("ooT", "")));
            // One value out of tolerance marks the whole feature.
            Assert.Equal("yes", doc.selectSingleNode("r/feature").GetAttributeValue("ooT", ""));
        }

        [Fact]
        public void File_logger_writes_the_messages_of_its_priority_and_above()
        {
            string dir = TempDirectory();
            var fileLogger = new CoFileLoggerNX();

            // At Warn priority, the info message is dropped while warnings and errors are written.
            var logger = fileLogger.Create(dir, "kernel", LoggerPriority.Warn);
            logger.Info("an info");
            logger.Warn("a warning");
            logger.Error("an error");
            // Flushes the log before the file is read, so that all written lines are in it.
            logger.Flush();

            Assert.Equal(FileLoggerStatus.IsLogging, fileLogger.Status);
            string log = File.ReadAllText(fileLogger.FileName);
            Assert.Contains("a warning", log);
            Assert.Contains("an error", log);
            Assert.DoesNotContain("an info", log);
        }

        [Fact]
        public void Help_provider_reads_the_index_of_its_language_or_the_nearest_one()
        {
            string dir = TempDirectory();
            Directory.CreateDirectory(Path.Combine(dir, "en-US", "js"));
            // The index is a JavaScript assignment that maps help ids to HTML pages.
            File.WriteAllText(Path.Combine(dir, "en-US", "js", "helpids.json"), "helpids = {\n 100: \"pages/gear.html\",\n 200: \"pages/worm.html\"\n};\n");
            var logger = new TestLogger();

            Assert.Equal(HelpProviderStatus.IsRunning, new CoHelpSystemNX().CreateLocalProvider_HTML5(dir, "en-US", "en-US", logger).Status);
            // An exact language match logs no fallback message.
            Assert.DoesNotContain(logger.Lines, line => line.Contains("falls back"));
            // en-GB has no folder: the language's other folder serves
            Assert.Equal(HelpProviderStatus.IsRunning, new CoHelpSystemNX().CreateLocalProvider_HTML5(dir, "en-GB", "en-US", logger).Status);
            Assert.Contains(logger.Lines, line => line.Contains("help language: 'en-GB' falls back to: 'en-US'"));
            // an index that is not HTML5 is not loaded
            File.WriteAllText(Path.Combine(dir, "en-US", "js", "helpids.json"), "helpids = {\n 100: \"pages/gear.chm\"\n};\n");
            // An index entry that points to a .chm page makes the provider unavailable.
            Assert.Equal(HelpProviderStatus.IsNotAvailable, new CoHelpSystemNX().CreateLocalProvider_HTML5(dir, "en-US", "en-US", logger).Status);
            Assert.Equal(HelpProviderStatus.IsNotAvailable, new CoHelpSystemNX().CreateLocalProvider_HTML5(Path.Combine(dir, "none"), "en-US", "en-US", logger).Status);
            // the host reports a help folder that does not exist
            Assert.Equal(1, InvoluteNX.Host.Program.Help(Path.Combine(dir, "none"), "en-US", 100));
        }

        [Fact]
        public void Regressions_recover_lines_and_parabolas_and_need_enough_points()
        {
            // x runs from 0 to 4 in steps of 0.5, and since i*i*0.25 is x², every point lies
            // exactly on y = 1 - 0.2x + 0.05x².
            var points = Enumerable.Range(0, 9).Select(i => new TVector2D(i * 0.5, 1.0 - 0.2 * i * 0.5 + 0.05 * i * i * 0.25)).ToArray();

            // Coefficients come back as constant, linear and quadratic terms, so the exact
            // parabola is recovered to 9 places.
            Assert.True(CommonMath.RegressionFunc2D(points, out TVector3D parabola, true, true));
            Assert.Equal(1.0, parabola[0], 9);
            Assert.Equal(-0.2, parabola[1], 9);
            Assert.Equal(0.05, parabola[2], 9);
            // A line through (0, 1) and (0.5, 0.9125) has slope -0.0875 / 0.5 = -0.175, which
            // equals -0.2 + 0.05 * 0.5.
            Assert.True(CommonMath.RegressionFunc2D(points.Take(2).ToArray(), out TVector3D line, false));
            Assert.Equal(-0.2 + 0.05 * 0.5, line[1], 9);
            // Two points are enough for a line but not for a parabola, so the regression reports
            // failure.
            Assert.False(CommonMath.RegressionFunc2D(points.Take(2).ToArray(), out parabola, true));

            // The result passes through both points and has the value 3.0 at the midpoint x = 4.
            var crowned = CommonMath.CalculateParabel(new TVector2D(2, 0), new TVector2D(6, 0), 3.0);
            Assert.Equal(3.0, CommonMath.PolynomValue(4, crowned), 12);
            Assert.Equal(0.0, CommonMath.PolynomValue(6, crowned), 12);
        }
    }
}
