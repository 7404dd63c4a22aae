/*
 * Static helpers that work on the text of code and on graphs, with no shared state between calls.
 * A statement is mapped to a line of its method's body by searching the body's text for the
 * statement's first line. Call-instruction text of the form Type.Method(args) is split into its
 * type, method name and argument list. Signatures are formatted, and MSAGL graphs are shown in
 * modal Windows Forms dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Reflector.CodeModel.Memory;
using Reflector.CodeModel;
using DifferenceEngine;
using System.Windows.Forms;
using Reflector.Graph.Graphs;
using Reflector.Graph;
using Microsoft.Msagl.GraphViewerGdi;

namespace RegressionTestingFramework.CFG
{
    public class Utils
    {
        /// <summary>
        /// Only the statement's first text line, newline included, is searched for.
        /// lastStatementLineNumber lets repeated text resolve to the occurrence at or after the
        /// previous statement's line.
        /// </summary>
        public static int getLineNumber(Statement statement, MethodDeclaration method, int lastStatementLineNumber)
        {
            string firstStatement = getFirstStatement(statement.ToString());
            return getLineNumber(firstStatement, method.Body.ToString(), lastStatementLineNumber);
        }

        private static int getLineNumber(string firstStatement, string methodBody, int lastStatementLine)
        {
            int statementStartIndex = methodBody.IndexOf(firstStatement);
            int lineNumber = getLineNumberFromIndex(statementStartIndex, methodBody);
            // The statement text can occur several times in the body, so later occurrences are
            // tried until one lies on or after the previous statement's line. If no match remains,
            // IndexOf returns -1, the line becomes 0 and the search ends.
            while (lineNumber < lastStatementLine && statementStartIndex != -1)
            {
                statementStartIndex = methodBody.IndexOf(firstStatement, statementStartIndex + 1);
                lineNumber = getLineNumberFromIndex(statementStartIndex, methodBody);
            }
            return lineNumber;
        }

        /// <summary>
        /// Counts the newlines at positions 0 through index inclusive, which gives the 0-based line
        /// of the text starting at index. For the body "{\n  a;\n  b;\n", "  b;\n" starts at index
        /// 7, the newlines at 1 and 6 are counted, and the result is 2. An index of -1 skips the
        /// loop and gives 0.
        /// </summary>
        private static int getLineNumberFromIndex(int index, string methodBody)
        {
            int lineNumber = 0;
            int counter = 0;
            while (counter <= index)
            {
                if (methodBody.Substring(counter, 1).Equals("\n"))
                    lineNumber++;
                counter++;
            }
            return lineNumber;
        }

        private static string getFirstStatement(string blockBody)
        {
            // The text up to and including the first newline is kept; if there is none, indexOfEnd
            // is -1 and the result is empty.
            int indexOfEnd = blockBody.IndexOf('\n');
            return blockBody.Substring(0, indexOfEnd + 1);
        }

        /// <summary>
        /// Each parameter type is preceded by a space, so a method M taking two parameters gives
        /// "M( T1 T2)", using each type's string form.
        /// </summary>
        public static string methodToString(IMethodDeclaration method)
        {
            string name = method.Name;
            string parameters = "(";
            foreach (IParameterDeclaration parameter in method.Parameters)
            {
                parameters = parameters + " " + parameter.ParameterType;
            }
            parameters = parameters + ")";
            return name + parameters;
        }

        public static string GetMethofFromCallInstruction(string instruction)
        {
            // The name is taken as the text between the first '.' and the first '('. If a second
            // '.' follows directly, it is skipped as well, so "A..b(x)" gives "b" and "A.M(x)"
            // gives "M".
            int startMethodNameIndex = instruction.IndexOf('.');
            if (instruction[startMethodNameIndex+1] == '.') startMethodNameIndex ++;
            int endMethodNameIndex = instruction.IndexOf('(');
            return instruction.Substring(startMethodNameIndex + 1, endMethodNameIndex - startMethodNameIndex - 1);
        }

        public static string GetTypeFromCallInstruction(string instruction)
        {
            // Everything before the first '.' is returned, so "A.M(x)" gives "A".
            int startMethodNameIndex = instruction.IndexOf('.');
            return instruction.Substring(0, startMethodNameIndex);
        }

        public static List<string> GetMethodArgsFromCallInstruction(string instruction)
        {
            List<string> methodArgs = new List<string>();
            // Only the text between the first '(' and the first ')' is split on commas, and each
            // piece is trimmed.
            int methodArgsIndex = instruction.IndexOf('(');
            int endArgsIndex = instruction.IndexOf(')');
            int completeArgsIndex = methodArgsIndex;
            // Each search starts just past the previous comma and covers up to the ')' position.
            while (instruction.IndexOf(',', methodArgsIndex + 1, endArgsIndex - methodArgsIndex) != -1)
            {
                completeArgsIndex = instruction.IndexOf(',', methodArgsIndex + 1, endArgsIndex - methodArgsIndex);
                string arg = instruction.Substring(methodArgsIndex + 1, completeArgsIndex - methodArgsIndex - 1).Trim();
                methodArgs.Add(arg);
                methodArgsIndex = completeArgsIndex;
            }
            // The text after the last comma, or after '(' when there is no comma, is added only if
            // it is non-empty. For "T.M(a, b)", the comma at 5 yields "a" and the rest yields "b".
            // "T.M()" yields an empty list.
            if (completeArgsIndex + 1 < endArgsIndex)
            {
                string arg = instruction.Substring(completeArgsIndex + 1, endArgsIndex - completeArgsIndex - 1).Trim();
                methodArgs.Add(arg);
            }
            return methodArgs;
        }

        /// <summary>
        /// ShowDialog blocks until the user closes the window, and the form is disposed only after
        /// that.
        /// </summary>
        public static void showGraph(InstructionGraph graph)
        {
            GViewer viewerGraph = new GViewer();
            Microsoft.Msagl.Drawing.Graph graphDrawing = graph.GraphDrawing;
            viewerGraph.Graph = graphDrawing;
            //create a form 
            System.Windows.Forms.Form form = new System.Windows.Forms.Form();
            //associate the viewer with the form 
            form.SuspendLayout();
            viewerGraph.Dock = System.Windows.Forms.DockStyle.Fill;
            form.Controls.Add(viewerGraph);
            form.ResumeLayout();
            //show the form 
            form.ShowDialog();
            form.Dispose();

        }

        /// <summary>
        /// Adds one node to the graph's own drawing for each vertex and shows nothing. The running
        /// index prefix gives each node a distinct id even when two vertices have the same text.
        /// </summary>
        public static void showGraphUniqueVertices(InstructionGraph graph)
        {
            Microsoft.Msagl.Drawing.Graph graphDrawing = graph.GraphDrawing;
            int i = 0;
            List<string> count = new List<string>();
            foreach (InstructionVertex node in graph.Vertices)
            {
                graphDrawing.AddNode((i++) + node.ToString());
            }
        }

        /// <summary>
        /// Draws the calls as a single numbered chain, with an edge from each call to the next one,
        /// in a modal window. The number prefix keeps a repeated call as a separate node, so the
        /// path never loops back onto an earlier node.
        /// </summary>
        internal static void generateCallGraph(List<string> methodCalls)
        {
            GViewer viewerGraph = new GViewer();
            Microsoft.Msagl.Drawing.Graph graphDrawing = new Microsoft.Msagl.Drawing.Graph("Path");
            string lastNode = null;
            int pathCounter = 0;
            foreach (string methodCall in methodCalls)
            {
                pathCounter++;
                string nodeName = pathCounter.ToString() + ". " + methodCall;
                graphDrawing.AddNode(nodeName);
                if(lastNode != null)
                    graphDrawing.AddEdge(lastNode.ToString(), nodeName.ToString());
                lastNode = nodeName;
            }
            viewerGraph.Graph = graphDrawing;
            //create a form 
            System.Windows.Forms.Form form = new System.Windows.Forms.Form();
            //associate the viewer with the form 
            form.SuspendLayout();
            viewerGraph.Dock = System.Windows.Forms.DockStyle.Fill;
            form.Controls.Add(viewerGraph);
            form.ResumeLayout();
            //show the form 
            form.ShowDialog(); 
            form.Dispose();
        }

        /// <summary>
        /// Builds a comma-separated list of parameter type names, so two parameters give "(T1, T2)"
        /// and no parameters give "()".
        /// </summary>
        public static string getMethodParams(IMethodDeclaration method)
        {
            string parameters = "(";
            int i = 0;
            foreach (IParameterDeclaration parameter in method.Parameters)
            {
                IType type = parameter.ParameterType;
                String paramName = type.ToString();
                if (i++ == 0)
                    parameters += paramName;
                else
                    parameters += ", " + paramName;
            }
            parameters += ")";
            return parameters;
        }

    }
}
