// Stands in for FsLexYacc's runtime (FsLexYacc.Runtime): the table-driven LR parser interpreter.
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Text.Lexing;

namespace Microsoft.FSharp.Text.Parsing
{
    // Actions: s > 0 shifts to state s, -(p + 1) reduces production p, 0 is an error. Rows are sparse
    // (symbol, target) pairs, rows[state]..rows[state + 1]. Reducing to nonterminal 0 accepts.
    public sealed class Tables<Tok>
    {
        private readonly FSharpFunc<object[], object>[] reductions;
        private readonly FSharpFunc<Tok, int> tagOfToken;
        private readonly FSharpFunc<Tok, object> dataOfToken;
        private readonly int[] actions, actionRows, immediateActions, gotos, gotoRows, reductionSymbolCounts, productionToNonTerminal;

        public Tables(FSharpFunc<object[], object>[] reductions, FSharpFunc<Tok, int> tagOfToken, FSharpFunc<Tok, object> dataOfToken,
            int[] actions, int[] actionRows, int[] immediateActions, int[] gotos, int[] gotoRows, int[] reductionSymbolCounts, int[] productionToNonTerminal)
        {
            this.reductions = reductions;
            this.tagOfToken = tagOfToken;
            this.dataOfToken = dataOfToken;
            this.actions = actions;
            this.actionRows = actionRows;
            this.immediateActions = immediateActions;
            this.gotos = gotos;
            this.gotoRows = gotoRows;
            this.reductionSymbolCounts = reductionSymbolCounts;
            this.productionToNonTerminal = productionToNonTerminal;
        }

        private static int Lookup(int[] pairs, int[] rows, int state, int symbol)
        {
            for (int i = rows[state]; i < rows[state + 1]; i++)
            {
                if (pairs[2 * i] == symbol) return pairs[2 * i + 1];
            }
            return 0;
        }

        public object Interpret(FSharpFunc<LexBuffer<char>, Tok> lexer, LexBuffer<char> lexbuf, int startState)
        {
            var states = new Stack<int>();
            var values = new Stack<object>();
            states.Push(startState);
            Tok lookahead = default;
            bool haveLookahead = false;
            while (true)
            {
                int state = states.Peek(), action = immediateActions[state];
                if (action == 0)
                {
                    if (!haveLookahead)
                    {
                        lookahead = lexer.Invoke(lexbuf);
                        haveLookahead = true;
                    }
                    action = Lookup(actions, actionRows, state, tagOfToken.Invoke(lookahead));
                }
                if (action > 0)
                {
                    states.Push(action);
                    values.Push(dataOfToken.Invoke(lookahead));
                    haveLookahead = false;
                }
                else if (action < 0)
                {
                    int production = -action - 1;
                    var args = new object[reductionSymbolCounts[production]];
                    for (int i = args.Length - 1; i >= 0; i--)
                    {
                        states.Pop();
                        args[i] = values.Pop();
                    }
                    // Each reduction here receives the popped values as an object array; in
                    // FsLexYacc a reduction receives an IParseState and reads the values through
                    // it.
                    object value = reductions[production].Invoke(args);
                    int nonTerminal = productionToNonTerminal[production];
                    if (nonTerminal == 0) return value;
                    states.Push(Lookup(gotos, gotoRows, states.Peek(), nonTerminal));
                    values.Push(value);
                }
                else
                {
                    // A parse error throws at once in this stub, whereas FsLexYacc's interpreter
                    // first tries to recover through the grammar's error token.
                    throw new Exception("parse error in state " + state);
                }
            }
        }
    }
}
