/*
 * Converts a SheetBuildProgram to and from indented JSON through private DTO classes. Serialize
 * maps the program to a ProgramDto. The base element's Brep is stored as a nested Rhino JSON
 * string along with its root face index and name, and every later sequence element becomes a
 * FeatureDto tagged with a Kind string. Deserialize runs the reverse path and rebuilds the base
 * element first, so the restored sequence again starts with it. The two converters at the end
 * write each Point3d and Vector3d as a three-number array.
 */
namespace GalneVio.Core.Building.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using Rhino.Geometry;
    using Rhino.FileIO;
    using Rhino.Runtime;
    using global::Bending;
    using global::Flattening;

    /// <summary>
    /// Lossless JSON serialization and deserialization for <see cref="SheetBuildProgram"/>.
    /// </summary>
    internal static class SheetProgramJson
    {
        /// <summary>
        /// Built once and shared by both directions, so reads use the same converters and
        /// null-omission rule as writes.
        /// </summary>
        private static readonly JsonSerializerOptions Options = CreateOptions();

        /// <summary>Serializes a build program to JSON.</summary>
        public static string Serialize(SheetBuildProgram program)
        {
            if (program == null)
            {
                throw new ArgumentNullException(nameof(program));
            }

            var dto = ToDto(program);
            return JsonSerializer.Serialize(dto, Options);
        }

        /// <summary>Deserializes a build program from JSON.</summary>
        public static SheetBuildProgram Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new ArgumentException("JSON is null or empty.", nameof(json));
            }

            // A JSON text of just null deserializes to a null DTO, which becomes a JsonException
            // here instead of a failure inside FromDto.
            var dto = JsonSerializer.Deserialize<ProgramDto>(json, Options)
                ?? throw new JsonException("Failed to deserialize the build program.");
            return FromDto(dto);
        }

        private static JsonSerializerOptions CreateOptions()
        {
            // WhenWritingNull drops only null properties such as a missing Name or BaseName.
            // Doubles and bools are always written, so a hem record still carries zero AngleRad
            // and taper values.
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                Converters =
                {
                    new Point3dJsonConverter(),
                    new Vector3dJsonConverter()
                }
            };
        }

        private static ProgramDto ToDto(SheetBuildProgram program)
        {
            var parameters = program.Parameters;
            var sequence = new List<FeatureDto>();
            // Starts at 1 because index 0 is the base element, which is stored through
            // BaseSurfaceJson, RootFaceIndex and BaseName instead; a base plus two flanges gives a
            // Features list of two entries.
            for (var i = 1; i < program.Sequence.Count; i++)
            {
                sequence.Add(ToFeatureDto(program.Sequence[i]));
            }

            // The global settings are paired as Clearance to Thickness, Tolerance to BendRadius,
            // AllowOpenEdges to FlipOffset and AllowOpenCorners to FlipBendDirection, and FromDto
            // reads them back in the same pairing.
            return new ProgramDto
            {
                SchemaVersion = program.SchemaVersion,
                Globals = new GlobalsDto
                {
                    Thickness = parameters.Clearance,
                    BendRadius = parameters.Tolerance,
                    FlipOffset = parameters.AllowOpenEdges,
                    FlipBendDirection = parameters.AllowOpenCorners
                },
                BaseSurfaceJson = SerializeBrep(program.BaseSurface.Surface),
                RootFaceIndex = program.BaseSurface.RootFaceIndex,
                BaseName = ((SheetFeature)program.BaseSurface).Name,
                Features = sequence
            };
        }

        private static SheetBuildProgram FromDto(ProgramDto dto)
        {
            // Thickness and BendRadius, which hold the written Clearance and Tolerance, go back as
            // the two constructor arguments, and the two flags are then set directly.
            var parameters = new ReliefSettings(dto.Globals.Thickness, dto.Globals.BendRadius);
            parameters.AllowOpenEdges = dto.Globals.FlipOffset;
            parameters.AllowOpenCorners = dto.Globals.FlipBendDirection;

            var surface = DeserializeBrep(dto.BaseSurfaceJson);
            // The base element gets Guid.Empty as its identity and false as its last argument,
            // since neither is taken from the JSON.
            var baseSurface = new BaseSurfaceFeature(
                surface,
                dto.RootFaceIndex,
                Guid.Empty,
                dto.BaseName,
                false);

            var sequence = new List<SheetFeature>
            {
                baseSurface
            };

            // A document without a Features property leaves it null, which yields a program
            // holding only the base element.
            foreach (var featureDto in dto.Features ?? new List<FeatureDto>())
            {
                sequence.Add(FromFeatureDto(featureDto));
            }

            return new SheetBuildProgram(parameters, sequence);
        }

        /// <summary>
        /// The Kind strings written here must match the case labels in FromFeatureDto exactly,
        /// because that switch compares them case-sensitively; any other feature type cannot be
        /// written.
        /// </summary>
        private static FeatureDto ToFeatureDto(SheetFeature feature)
        {
            switch (feature)
            {
                // FromStart and FromEnd carry BendRadius and ReliefWidth, Flip carries Inverted,
                // and StartTaper and EndTaper carry Offset and ExtraDistance; FromFeatureDto
                // passes them back to the constructor in that order.
                case FlangeFeature flange:
                    var fd = new FeatureDto
                    {
                        Kind = "Flange",
                        Id = ((SheetFeature)flange).Id,
                        Name = ((SheetFeature)flange).Name,
                        Suppressed = ((SheetFeature)flange).IsSkipped,
                        Edge = ToEdgeDto(flange.Edge),
                        Height = flange.Height,
                        AngleRad = flange.AngleRad,
                        FromStart = flange.BendRadius,
                        FromEnd = flange.ReliefWidth,
                        Flip = flange.Inverted,
                        StartTaper = flange.Offset,
                        EndTaper = flange.ExtraDistance
                    };
                    return fd;
                case HemFeature hem:
                    var hd = new FeatureDto
                    {
                        Kind = "Hem",
                        Id = ((SheetFeature)hem).Id,
                        Name = ((SheetFeature)hem).Name,
                        Suppressed = ((SheetFeature)hem).IsSkipped,
                        Edge = ToEdgeDto(hem.Edge),
                        Height = hem.Height,
                        Gap = hem.Gap,
                        FromStart = hem.BendRadius,
                        FromEnd = hem.ReliefWidth,
                        Flip = hem.Inverted
                    };
                    return hd;
                default:
                    throw new NotSupportedException($"Cannot serialize feature kind {feature.Kind}.");
            }
        }

        private static SheetFeature FromFeatureDto(FeatureDto dto)
        {
            // The edge is rebuilt before the kind is checked, so a record with an unknown kind
            // still constructs an EdgeSignature before the NotSupportedException is thrown.
            var edge = FromEdgeDto(dto.Edge);
            switch (dto.Kind)
            {
                case "Flange":
                    var flange = new FlangeFeature(
                        edge,
                        dto.Height,
                        dto.AngleRad,
                        dto.FromStart,
                        dto.FromEnd,
                        dto.Flip,
                        dto.StartTaper,
                        dto.EndTaper,
                        dto.Id,
                        dto.Name,
                        dto.Suppressed);
                    return flange;
                case "Hem":
                    // The hem constructor has no angle or taper arguments, so any AngleRad,
                    // StartTaper and EndTaper values in the record are ignored here.
                    var hem = new HemFeature(
                        edge,
                        dto.Height,
                        dto.Gap,
                        dto.FromStart,
                        dto.FromEnd,
                        dto.Flip,
                        dto.Id,
                        dto.Name,
                        dto.Suppressed);
                    return hem;
                default:
                    throw new NotSupportedException($"Unknown feature kind '{dto.Kind}'.");
            }
        }

        /// <summary>
        /// Stores the signature's already canonical direction. FromEdgeDto passes it back through
        /// the EdgeSignature constructor, which canonicalizes it again and so leaves a canonically
        /// oriented unit vector unchanged apart from rounding.
        /// </summary>
        private static EdgeDto ToEdgeDto(EdgeSignature edge)
        {
            return new EdgeDto
            {
                Midpoint = edge.Midpoint,
                Direction = edge.Direction,
                Length = edge.Length,
                CreatedByFeature = edge.CreatedByFeature
            };
        }

        private static EdgeSignature FromEdgeDto(EdgeDto dto)
        {
            return new EdgeSignature(dto.Midpoint, dto.Direction, dto.Length, dto.CreatedByFeature);
        }

        private static string SerializeBrep(Brep brep)
        {
            // The Brep is written with default serialization options to a string that is embedded,
            // escaped, as the BaseSurfaceJson value; an empty result stops serialization.
            var json = brep.ToJSON(new SerializationOptions());
            if (string.IsNullOrEmpty(json))
            {
                throw new JsonException("Failed to serialize the base surface Brep to JSON.");
            }
            return json;
        }

        private static Brep DeserializeBrep(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                throw new JsonException("Base surface Brep JSON is missing.");
            }
            // Anything other than a Brep, including null, is rejected by the as-cast and the null
            // check.
            var obj = CommonObject.FromJSON(json);
            return obj as Brep ?? throw new JsonException("Base surface JSON did not deserialize to a Brep.");
        }

        private sealed class ProgramDto
        {
            /// <summary>
            /// Applies only when the JSON lacks the property; ToDto always overwrites it with the
            /// program's own value.
            /// </summary>
            public string SchemaVersion { get; set; } = "1.0";
            public GlobalsDto Globals { get; set; } = new GlobalsDto();
            /// <summary>
            /// An absent BaseSurfaceJson stays empty and makes DeserializeBrep throw.
            /// </summary>
            public string BaseSurfaceJson { get; set; } = string.Empty;
            public int RootFaceIndex { get; set; }
            public string BaseName { get; set; }
            public List<FeatureDto> Features { get; set; }
        }

        private sealed class GlobalsDto
        {
            public double Thickness { get; set; }
            public double BendRadius { get; set; }
            public bool FlipOffset { get; set; }
            public bool FlipBendDirection { get; set; }
        }

        private sealed class EdgeDto
        {
            public Point3d Midpoint { get; set; }
            public Vector3d Direction { get; set; }
            public double Length { get; set; }
            public Guid CreatedByFeature { get; set; }
        }

        private sealed class FeatureDto
        {
            public string Kind { get; set; } = string.Empty;
            public Guid Id { get; set; }
            public string Name { get; set; }
            public bool Suppressed { get; set; }
            /// <summary>
            /// An absent Edge property leaves this default record with zero midpoint, direction and
            /// length, which is passed on as it stands.
            /// </summary>
            public EdgeDto Edge { get; set; } = new EdgeDto();
            public double Height { get; set; }
            public double AngleRad { get; set; }
            // Hem only
            public double Gap { get; set; }
            // Flange/Hem
            public double FromStart { get; set; }
            public double FromEnd { get; set; }
            public bool Flip { get; set; }
            // Flange only
            public double StartTaper { get; set; }
            public double EndTaper { get; set; }
        }
    }

    /// <summary>
    /// Writes a Point3d as [x, y, z] and reads only that exact three-number shape.
    /// </summary>
    internal sealed class Point3dJsonConverter : System.Text.Json.Serialization.JsonConverter<Point3d>
    {
        public override Point3d Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var xyz = ReadXyz(ref reader);
            return new Point3d(xyz[0], xyz[1], xyz[2]);
        }

        public override void Write(Utf8JsonWriter writer, Point3d value, JsonSerializerOptions options)
        {
            WriteXyz(writer, value.X, value.Y, value.Z);
        }

        internal static double[] ReadXyz(ref Utf8JsonReader reader)
        {
            // System.Text.Json calls Read with the reader on the value's first token, so that
            // token must be the opening bracket.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException("Expected a [x, y, z] array.");
            }

            var xyz = new double[3];
            // For example, [1, 2.5, -3] fills xyz with 1, 2.5 and -3, while [1, 2] fails on the
            // third read because the closing bracket appears instead of a number.
            for (var i = 0; i < 3; i++)
            {
                if (!reader.Read() || reader.TokenType != JsonTokenType.Number)
                {
                    throw new JsonException("Expected three numbers in the [x, y, z] array.");
                }
                xyz[i] = reader.GetDouble();
            }

            // The reader must finish on the closing bracket, the last token of the value, as a
            // converter's Read is required to; a fourth number fails here.
            if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException("Expected end of the [x, y, z] array.");
            }
            return xyz;
        }

        internal static void WriteXyz(Utf8JsonWriter writer, double x, double y, double z)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(x);
            writer.WriteNumberValue(y);
            writer.WriteNumberValue(z);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Reuses the point converter's array helpers so that vectors share the same [x, y, z] shape.
    /// </summary>
    internal sealed class Vector3dJsonConverter : System.Text.Json.Serialization.JsonConverter<Vector3d>
    {
        public override Vector3d Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var xyz = Point3dJsonConverter.ReadXyz(ref reader);
            return new Vector3d(xyz[0], xyz[1], xyz[2]);
        }

        public override void Write(Utf8JsonWriter writer, Vector3d value, JsonSerializerOptions options)
        {
            Point3dJsonConverter.WriteXyz(writer, value.X, value.Y, value.Z);
        }
    }
}
