// Stand-in for a MongoDB server: the filters and aggregation stages that the program's queries use.
using System.Globalization;
using MongoDB.Bson;

namespace MongoStandIn
{
    public static class Query
    {
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                if (element.Name == "$and")
                {
                    if (!element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument))) return false;
                    continue;
                }
                var value = Get(document, element.Name);
                if (element.Value is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
                {
                    if (!operators.All(op => Test(value, op.Name, op.Value))) return false;
                }
                else if (!Test(value, "$eq", element.Value))
                {
                    return false;
                }
            }
            return true;
        }

        static bool Test(BsonValue? value, string op, BsonValue operand)
        {
            return op switch
            {
                "$eq" => Compare(value ?? BsonNull.Value, operand) == 0,
                "$in" => operand.AsBsonArray.Any(o => Compare(value ?? BsonNull.Value, o) == 0),
                "$gt" => Compare(value, operand) > 0,
                "$gte" => Compare(value, operand) >= 0,
                "$lt" => Compare(value, operand) < 0,
                "$lte" => Compare(value, operand) <= 0,
                _ => throw new CommandException(2, "BadValue", $"unknown operator: {op}")
            };
        }

        // As in MongoDB, values compare only with values of their own kind (numbers with numbers);
        // any other pair matches no operator.
        static int? Compare(BsonValue? a, BsonValue b)
        {
            if (a == null || (a.BsonType != b.BsonType && !(a.IsNumeric && b.IsNumeric))) return null;
            return a.CompareTo(b);
        }

        // A dotted path into the document; null where it is missing.
        static BsonValue? Get(BsonDocument document, string path)
        {
            BsonValue current = document;
            foreach (var name in path.Split('.'))
            {
                if (current is not BsonDocument inner || !inner.TryGetValue(name, out current)) return null;
            }
            return current;
        }

        public static List<BsonDocument> Aggregate(List<BsonDocument> documents, BsonArray pipeline)
        {
            foreach (BsonDocument stage in pipeline)
            {
                var spec = stage[0].AsBsonDocument;
                documents = stage.GetElement(0).Name switch
                {
                    "$match" => documents.Where(d => Matches(d, spec)).ToList(),
                    "$sort" => documents.OrderBy(d => d, Comparer<BsonDocument>.Create((a, b) => CompareBy(spec, a, b))).ToList(),
                    "$group" => Group(documents, spec),
                    "$project" => documents.Select(d => Project(d, spec)).ToList(),
                    var name => throw new CommandException(40324, "Location40324", $"Unrecognized pipeline stage name: '{name}'")
                };
            }
            return documents;
        }

        static int CompareBy(BsonDocument spec, BsonDocument a, BsonDocument b)
        {
            foreach (var key in spec)
            {
                int order = (Get(a, key.Name) ?? BsonNull.Value).CompareTo(Get(b, key.Name) ?? BsonNull.Value);
                if (order != 0) return key.Value.ToInt32() < 0 ? -order : order;
            }
            return 0;
        }

        static List<BsonDocument> Group(List<BsonDocument> documents, BsonDocument spec)
        {
            var groups = documents.GroupBy(d => Evaluate(d, spec["_id"]) ?? BsonNull.Value);
            return groups.Select(group =>
            {
                var result = new BsonDocument("_id", group.Key);
                foreach (var field in spec.Where(f => f.Name != "_id"))
                {
                    var accumulator = field.Value.AsBsonDocument.GetElement(0);
                    var values = group.Select(d => Evaluate(d, accumulator.Value)).OfType<BsonValue>().Where(v => !v.IsBsonNull).ToList();
                    result[field.Name] = Accumulate(accumulator.Name, values);
                }
                return result;
            }).ToList();
        }

        static BsonValue Accumulate(string op, List<BsonValue> values)
        {
            var numbers = values.Where(v => v.IsNumeric).ToList();
            switch (op)
            {
                case "$sum":
                    if (numbers.Any(v => !v.IsInt32 && !v.IsInt64)) return numbers.Sum(v => v.ToDouble());
                    long total = numbers.Sum(v => v.ToInt64());
                    return total is >= int.MinValue and <= int.MaxValue ? new BsonInt32((int)total) : new BsonInt64(total);
                case "$avg":
                    return numbers.Count == 0 ? BsonNull.Value : numbers.Average(v => v.ToDouble());
                case "$max":
                    return values.Count == 0 ? BsonNull.Value : values.Max()!;
                case "$min":
                    return values.Count == 0 ? BsonNull.Value : values.Min()!;
                default:
                    throw new CommandException(15952, "Location15952", $"unknown group operator '{op}'");
            }
        }

        static BsonDocument Project(BsonDocument document, BsonDocument spec)
        {
            var result = new BsonDocument();
            if (!spec.Contains("_id") && document.Contains("_id")) result["_id"] = document["_id"];
            foreach (var field in spec)
            {
                bool flag = field.Value.IsBoolean || field.Value.IsNumeric;
                if (flag && !field.Value.ToBoolean()) continue;
                var value = flag ? Get(document, field.Name) : Evaluate(document, field.Value);
                if (value != null) result[field.Name] = value;
            }
            return result;
        }

        // A "$field" path, a { $toDouble: expression }, or a literal.
        static BsonValue? Evaluate(BsonDocument document, BsonValue expression)
        {
            if (expression is BsonString path && path.Value.StartsWith('$')) return Get(document, path.Value[1..]);
            if (expression is BsonDocument op && op.ElementCount > 0 && op.GetElement(0).Name.StartsWith('$'))
            {
                if (op.GetElement(0).Name != "$toDouble")
                {
                    throw new CommandException(168, "InvalidPipelineOperator", $"Unrecognized expression '{op.GetElement(0).Name}'");
                }
                var value = Evaluate(document, op[0]);
                if (value == null || value.IsBsonNull) return BsonNull.Value;
                return value.IsString ? double.Parse(value.AsString, CultureInfo.InvariantCulture) : value.ToDouble();
            }
            return expression;
        }
    }
}
