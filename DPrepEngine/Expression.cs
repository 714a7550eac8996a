// Engine library, written for Back end from what the converters call: expressions, read from a
// JSON text form in which each node is an object with one key naming its kind:
//   {"function": {"parameters": ["row"], "body": NODE}}
//   {"invoke": {"function": NODE, "arguments": [NODE, ...]}}
//   {"identifier": "name"}   a function by name
//   {"column": "name"}       a column of the current row
//   {"value": literal}       a JSON string, number, boolean or null
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.DPrep.Engine
{
    public abstract class Expression
    {
        public static Expression Create(string source)
        {
            return FromToken(JToken.Parse(source));
        }

        private static Expression FromToken(JToken token)
        {
            if (!(token is JObject node) || node.Count != 1)
            {
                throw new ArgumentException($"An expression must be an object with one key, got: {token}");
            }

            var kind = node.Properties().Single();
            var value = kind.Value;
            switch (kind.Name)
            {
                case "function":
                    return new FunctionExpression(value["parameters"]?.ToObject<List<string>>() ?? new List<string>(), FromToken(value["body"]));
                case "invoke":
                    return new InvokeExpression(FromToken(value["function"]), (value["arguments"] ?? new JArray()).Select(FromToken).ToList());
                case "identifier":
                    return new IdentifierExpression((string)value);
                case "column":
                    return new ColumnExpression((string)value);
                case "value":
                    return new ValueExpression(((JValue)value).Value);
                default:
                    throw new ArgumentException($"Unknown expression kind '{kind.Name}'.");
            }
        }
    }

    public class FunctionExpression : Expression
    {
        public FunctionExpression(List<string> parameters, Expression expression)
        {
            Parameters = parameters;
            Expression = expression;
        }

        public List<string> Parameters { get; }

        public Expression Expression { get; }
    }

    public class InvokeExpression : Expression
    {
        public InvokeExpression(Expression function, List<Expression> arguments)
        {
            Function = function;
            Arguments = arguments;
        }

        public Expression Function { get; }

        public List<Expression> Arguments { get; }
    }

    public class IdentifierExpression : Expression
    {
        public IdentifierExpression(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ColumnExpression : Expression
    {
        public ColumnExpression(string column)
        {
            Column = column;
        }

        public string Column { get; }
    }

    public class ValueExpression : Expression
    {
        public ValueExpression(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
