// Stand-in for AutoCAD's command line (Autodesk.AutoCAD.EditorInput): prompts are printed and
// answered by typed lines. A point is typed as x,y or x,y,z; an entity is picked by typing a point
// near it; a keyword by typing its start.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Keyword,
        None,
        Cancel,
        Error
    }

    public enum SamplerStatus
    {
        OK,
        NoChange
    }

    [Flags]
    public enum UserInputControls
    {
        NullResponseAccepted = 1
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status)
        {
            Status = status;
        }

        public PromptStatus Status { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId = default, Point3d pickedPoint = default)
            : base(status)
        {
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class PromptEntityOptions
    {
        private readonly Dictionary<Type, bool> allowed = new Dictionary<Type, bool>();

        public PromptEntityOptions(string message)
        {
            Message = message;
        }

        internal string Message { get; }
        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        /// <summary>With no class added every entity is allowed; derivedToo also admits derived classes.</summary>
        public void AddAllowedClass(Type type, bool derivedToo) => allowed[type] = derivedToo;

        internal bool Allows(Entity entity) => allowed.Count == 0 || allowed.Any(a =>
            a.Key == entity.GetType() || a.Value && a.Key.IsInstanceOfType(entity));
    }

    public class KeywordCollection : List<string>
    {
        public string Default { get; set; }
    }

    public class JigPromptPointOptions
    {
        public JigPromptPointOptions(string message, string keywords)
        {
            Message = message;
            Keywords.AddRange(keywords.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        internal string Message { get; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public UserInputControls UserInputControls { get; set; }
    }

    public class JigPrompts
    {
        private readonly Editor editor;

        internal JigPrompts(Editor editor)
        {
            this.editor = editor;
        }

        internal PromptStatus Status { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            PromptPointResult result = editor.GetPoint(options.Message, options.Keywords,
                options.UserInputControls.HasFlag(UserInputControls.NullResponseAccepted) ? options.Keywords.Default : null);
            Status = result.Status;
            return result;
        }
    }

    public abstract class EntityJig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        protected abstract bool Update();

        /// <summary>One typed answer is one sample: a point, a keyword or the end of input ends the drag.</summary>
        internal PromptStatus Drag(JigPrompts prompts)
        {
            if (Sampler(prompts) == SamplerStatus.OK) Update();
            return prompts.Status;
        }
    }

    public class Editor
    {
        /// <summary>How far from a typed point an entity may be to be picked, in drawing units.</summary>
        private const double PickBox = 0.5;
        private readonly Database database;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly bool echo;
        private bool lineStart = true;

        internal Editor(Database database, TextReader input, TextWriter output, bool echo)
        {
            this.database = database;
            this.input = input;
            this.output = output;
            this.echo = echo;
        }

        /// <summary>Nothing sets the user coordinate system here: it stays the world's.</summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        /// <summary>A message's leading line break is dropped where a line has just ended.</summary>
        public void WriteMessage(string message)
        {
            if (lineStart && message.StartsWith("\n")) message = message.Substring(1);
            output.Write(message);
            if (message.Length > 0) lineStart = message.EndsWith("\n");
        }

        public PromptPointResult GetPoint(string message) => GetPoint(message, new List<string>(), null);

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                PromptPointResult pick = GetPoint(options.Message);
                if (pick.Status != PromptStatus.OK) return new PromptEntityResult(pick.Status);
                Point2d point = new Point2d(pick.Value.X, pick.Value.Y);
                Entity entity = database.ModelSpace.Entities.MinBy(e => e.GetClosestPointTo(point).GetDistanceTo(point));
                if (entity == null || entity.GetClosestPointTo(point).GetDistanceTo(point) > PickBox)
                {
                    return new PromptEntityResult(PromptStatus.Error);
                }
                if (options.Allows(entity)) return new PromptEntityResult(PromptStatus.OK, entity.ObjectId, pick.Value);
                WriteMessage(options.RejectMessage);
            }
        }

        public PromptResult Drag(EntityJig jig) => new PromptResult(jig.Drag(new JigPrompts(this)));

        /// <summary>
        /// Asks until a point, a keyword or nothing is typed; nothing gives the default keyword
        /// where there is one, and the end of input cancels.
        /// </summary>
        internal PromptPointResult GetPoint(string message, List<string> keywords, string defaultKeyword)
        {
            while (true)
            {
                WriteMessage(message);
                string answer = ReadAnswer();
                if (answer == null) return new PromptPointResult(PromptStatus.Cancel);
                if (answer.Length == 0)
                {
                    return new PromptPointResult(defaultKeyword == null ? PromptStatus.None : PromptStatus.Keyword);
                }
                if (keywords.Any(k => k.StartsWith(answer, StringComparison.OrdinalIgnoreCase)))
                {
                    return new PromptPointResult(PromptStatus.Keyword);
                }
                if (TryParsePoint(answer, out Point3d point)) return new PromptPointResult(PromptStatus.OK, point);
                WriteMessage("\nPoint ou option requis.");
            }
        }

        /// <summary>A typed line, echoed where it comes from a file rather than a terminal; the end of input ends the line.</summary>
        internal string ReadAnswer()
        {
            string answer = input.ReadLine()?.Trim();
            if (echo || answer == null) WriteMessage(answer + "\n");
            lineStart = true;
            return answer;
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            double[] c = text.Split(',').Select(s =>
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
            bool valid = c.Length is 2 or 3 && !c.Any(double.IsNaN);
            point = valid ? new Point3d(c[0], c[1], c.Length == 3 ? c[2] : 0) : default;
            return valid;
        }
    }
}
