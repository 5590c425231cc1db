// Example: drives the board engine as the program does, saves the board to a .zrboke, loads it
// back and writes the page as a PNG beside it.
// Usage: dotnet run --project examples/EngineExample -- <board.zrboke>
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Input;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Persistence;
using SkiaSharp;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: EngineExample <board.zrboke>");
    return 1;
}
var path = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Path.GetDirectoryName(path)!);

var engine = new BoardEngine();
engine.Viewport.SetCanvasSize(1200, 900);

// A freehand stroke through the pen input (smoothed; recognition off so it stays a stroke).
engine.CurrentTool = ToolType.Pen;
engine.CurrentColor = ColorRgba.FromArgb(255, 0, 128, 0);
engine.CurrentStrokeWidth = 6f;
engine.ShapeRecognitionEnabled = false;
engine.PointerDown(new TouchPoint(new PointF2(60, 820)));
for (int i = 1; i <= 100; i++)
    engine.PointerMove(new TouchPoint(new PointF2(60 + i * 10, 820 - 40 * MathF.Sin(i / 8f))));
engine.PointerUp(0, new PointF2(1060, 820 - 40 * MathF.Sin(100 / 8f)));

// A shape, a text with two styled runs, a table, a mind map and an icon from the icon store.
var shape = engine.InsertShape(ShapeKind.RoundedRectangle, [new PointF2(60, 60), new PointF2(460, 260)], ColorRgba.Black, 4f);
shape.HasFill = true;
shape.FillColor = ColorRgba.FromArgb(255, 255, 230, 150);
shape.Text = "Shape";
shape.TextFontSize = 40f;

var text = engine.InsertText(new Bounds(520, 60, 1140, 200), "Hello World", 56f);
text.Runs =
[
    new TextRun { Text = "Hello ", Color = ColorRgba.FromArgb(255, 220, 0, 0), Bold = true },
    new TextRun { Text = "World", Color = ColorRgba.FromArgb(255, 0, 0, 220), Italic = true, FontSize = 64f },
];

engine.InsertTable(new Bounds(60, 320, 560, 560), 3, 2, ["Name", "Score", "Ann", "92", "Bob", "87"]);

var root = new MindMapNode("Topic");
root.AddChild("Idea A");
root.AddChild("Idea B").AddChild("Detail");
engine.AddMindMap(root, MindMapLayoutKind.Right, new Bounds(620, 320, 1140, 620));

var star = new IconStore().QueryIcons("", "五角星", "builtin").First();
engine.AddIcon(star, new Bounds(940, 620, 1100, 780));

engine.Save(path);

// Load into a fresh engine and show what the file holds.
var loaded = new BoardEngine();
loaded.Load(path);
Console.WriteLine($"{path}: {loaded.Document.Pages.Count} page(s), canvas {loaded.Viewport.CanvasWidth}x{loaded.Viewport.CanvasHeight}");
foreach (var el in loaded.Document.CurrentPage.Elements)
{
    var b = el.GetBounds();
    var detail = el switch
    {
        StrokeElement s => $"{s.Points.Count} points",
        ShapeElement s => $"{s.Kind} \"{s.Text}\"",
        TextElement t => string.Join(" + ", t.Runs.Select(r => $"\"{r.Text}\"")),
        TableElement t => $"{t.Rows}x{t.Cols}: {string.Join(", ", t.Cells.Select(c => c.Text))}",
        MindMapElement m => string.Join(", ", m.Root.SelfAndDescendants().Select(n => n.Text)),
        IconElement i => $"{i.VectorKind} icon",
        _ => "",
    };
    Console.WriteLine($"  {el.GetType().Name,-16} ({b.Left:0},{b.Top:0})-({b.Right:0},{b.Bottom:0})  {detail}");
}

var pngPath = Path.ChangeExtension(path, ".png");
using (var bmp = loaded.RenderPageToBitmap(loaded.Document.CurrentPage, 1200, 900, highFidelity: true)!)
using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
using (var file = File.Create(pngPath))
    data.SaveTo(file);
Console.WriteLine($"page written to {pngPath}");
return 0;
