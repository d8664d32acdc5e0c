using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Group;

/// Signs a folder change against a chain version.
/// One instance serves all three ops: add/remove describe one file
/// (Name/Sha256/... / Ref), "folder" one directory (Dir, Name null).
/// Dir is the optional-field extension and therefore has its own
/// signature, so the member stays verifiable against protocol 2 and
/// protocol 3 peers.
/// th/w/h/dur are the optional visual preview - thumbnail in base64
/// for the file, dimensions/duration for player sizing; w and h come
/// together, dimensions mean an image
/// or a video (sides over 20,000 px are invalid), duration audio or video.
[System.Text.Json.Serialization.JsonConverter(typeof(FolderOpConverter))]
public sealed record FolderOp(string G, string Id, int V, string By,
	long Ts, string Op, string? Name, string? Sha256, long? Size,
	string? Mime, string? Ref, string Sig, string? Dir = null,
	string? Dsig = null, string? Th = null, long? W = null,
	long? H = null, long? Dur = null)
{
	public const string OpAdd = "add", OpRemove = "remove",
		OpFolder = "folder";

	// Upper bound for Ts in milliseconds.
	private const long MaxTimestamp = 100_000_000_000_000;

	private const long MaxFileSize = 100_000_000_000;

	public const long MaxPreviewSide = 20_000;

	public const long MaxPreviewDuration = 24 * 3600;

	public const int MaxAddThumbBytes = 1800;

	/// <summary>
	/// Any single preview field counts, which switches on the extra signing fields and preview
	/// validation.
	/// </summary>
	public bool HasPreview => Th != null || W != null || H != null ||
		Dur != null;

	/// protocol 2 signing bytes (adding th/w/h/dur).
	public byte[] SigningBytes
	{
		get
		{
			System.Collections.Generic.IEnumerable<string> fields = BaseFields;
			// Preview fields are appended only when present, so a record without a preview signs
			// the same bytes it did before previews existed. Absent values inside a present
			// preview sign as empty strings, so W=5 with H absent differs from neither.
			if (HasPreview)
				fields = fields.Concat(["preview", Th ?? "", W?.ToString() ?? "",
					H?.ToString() ?? "", Dur?.ToString() ?? ""]);
			return MakeSigningBytes("SOLTETOR-FOLDER-v0", fields);
		}
	}

	/// Protocol 3 labels the optional directory field under its own
	/// signature so the invariant signing bytes above stay verifiable against
	/// protocol 2 peers (allowed signing-bytes change).
	public byte[] DirSigningBytes => MakeSigningBytes("SOLTETOR-FOLDER-v1",
		BaseFields.Append(Dir ?? ""));

	private IEnumerable<string> BaseFields =>
	[
		G, Id, V.ToString(), By, Ts.ToString(), Op, Name ?? "", Sha256 ?? "",
		Size?.ToString() ?? "", Mime ?? "", Ref ?? "",
	];

	/// The folder path of this op.
	public string? Path => Folder.Path(Dir, Name ?? "");

	/// Structural checks of the record and of each op kind, including the
	/// optional preview.
	private bool IsWellFormed
	{
		get
		{
			if (!GroupChain.IsValidGroupId(G) ||
				!GroupChain.IsValidGroupId(Id) || V < 1 ||
				Soltetor.Core.Identity.SoltetorId.Parse(By)?.Raw != By ||
				Ts is < 0 or > MaxTimestamp ||
				(Ref != null && !GroupChain.IsValidGroupId(Ref)) ||
				// dir and dsig occur together or not at all.
				(Dir == null) != (Dsig == null) ||
				(Dir != null && !Folder.IsValidDir(Dir, true)) ||
				!IsValidPreview)
			{
				return false;
			}

			return Op switch
			{
				OpAdd => Name != null && Sha256 != null && Size is >= 0 and
					<= MaxFileSize && Mime != null &&
					Name.Length > 0 &&
					Soltetor.Core.Chat.Rules.IsAcceptedStoredName(Name) &&
					Soltetor.Core.Chat.Rules.IsValidHash(Sha256) &&
					Mime.Length > 0 &&
					Soltetor.Core.Chat.Rules.Utf8Length(Mime) <= 255,
				OpRemove => Ref != null && Name == null && Sha256 == null &&
					Size == null && Mime == null &&
					Dir == null, // remove precisely by id
				OpFolder => Dir != null && Ref == null && Name == null &&
					Sha256 == null && Size == null && Mime == null,
				_ => false,
			};
		}
	}

	/// Preview fields are only allowed on add ops: thumbnail (base64) and
	/// dimensions for images or videos, width and height together, and
	/// duration for video or audio.
	private bool IsValidPreview
	{
		get
		{
			if (!HasPreview) return true;
			// Mime is checked because the preview rules below depend on it; any preview on a
			// remove or folder op fails here.
			if (Op != OpAdd || Mime == null) return false;
			bool visual = MediaInfo.IsVisual(Mime);
			if (Th != null && (!visual || ThumbOf(Th) == null))
				return false;
			// Width and height are accepted only as a pair.
			if ((W == null) != (H == null)) return false;
			if (W != null && (!visual || W is < 1 or > MaxPreviewSide ||
				H is < 1 or > MaxPreviewSide)) return false;
			if (Dur != null && ((!MediaInfo.IsVideoMime(Mime) &&
				!IsAudioMime(Mime)) || Dur is < 0 or > MaxPreviewDuration))
				return false;
			return true;
		}
	}

	/// Thumbnail payload of the wire field: valid base64 accepted as a
	/// thumbnail.
	public static byte[]? ThumbOf(string? th) =>
		th != null && MediaInfo.ThumbBytes(th) is { } t &&
		Convert.ToBase64String(t) == th ? t : null;

	private static bool IsAudioMime(string mime) =>
		mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);

	/// Checks the form, the writer permission of the author in version V
	/// and the signatures.
	public bool IsValid(GroupChain chain)
	{
		if (!IsWellFormed || G != chain.GroupId ||
			V > chain.Versions.Count)
		{
			return false;
		}

		// V counts from 1, so version V is at index V - 1; V >= 1 is guaranteed by IsWellFormed,
		// and V above the count was rejected just above.
		var version = chain.Versions[V - 1];
		if (!version.IsWriter(By)) return false;
		byte[]? pub = version.Members
			.FirstOrDefault(m => m.Id == By)?.PublicKey;
		if (pub == null) return false;
		byte[]? sig = GroupJson.FromB64Url(Sig);
		if (sig == null || !Crypto.Verify(pub, SigningBytes, sig))
			return false;
		// A record without a directory needs only Sig; when Dsig is present, it must also verify
		// against the same member key.
		return Dsig == null ||
			GroupJson.FromB64Url(Dsig) is { } dsig &&
			Crypto.Verify(pub, DirSigningBytes, dsig);
	}

	public FileAttachment? File =>
		Op == OpAdd && Name != null && Sha256 != null && Size != null &&
			Mime != null
		? new FileAttachment(Sha256,
			Soltetor.Core.Chat.Rules.SanitizedName(Name), (long)Size, Mime,
			null, PreviewMedia)
		: null;

	private MediaInfo? PreviewMedia => HasPreview
		? new MediaInfo(null, (int?)W, (int?)H, Th,
			Dur * 1000, null)
		: null;

	/// Preview fields for an add op, taken from the attachment's media: a
	/// thumbnail of at most MaxAddThumbBytes, dimensions within the limits
	/// and the duration of audio or video.
	internal static (string? Th, long? W, long? H, long? Dur)
		PreviewOf(FileAttachment file)
	{
		bool visual = MediaInfo.IsVisual(file.Mime);
		MediaInfo? media = file.Media;
		// Thumbnails larger than MaxAddThumbBytes are dropped rather than rejected, so the add
		// still succeeds without one.
		string? th = visual &&
			MediaInfo.ThumbBytes(media?.Thumb) is { } thBytes &&
			thBytes.Length <= MaxAddThumbBytes
			? Convert.ToBase64String(thBytes) : null;
		long? w = null, h = null, dur = null;
		// These bounds match MaxPreviewSide, so a generated preview always passes IsValidPreview.
		if (visual && media is { Width: { } mw, Height: { } mh } &&
			mw is >= 1 and <= 20000 && mh is >= 1 and <= 20000)
		{
			w = mw;
			h = mh;
		}
		if (MediaInfo.IsVideoMime(file.Mime) || IsAudioMime(file.Mime))
		{
			// Media durations are in milliseconds and Dur is not; PreviewMedia multiplies by 1000
			// on the way back.
			if (media?.VideoDuration is { } dms) dur = FolderPreview.DurFromMs(dms);
		}

		return (th, w, h, dur);
	}

	/// Makes an add entry; replacing names the entry it replaces, dir is
	/// the containing folder, null for the folder root.
	public static FolderOp Add(GroupChain chain, Identity.Identity author,
		FileAttachment file, string? replacing = null, string? dir = null)
	{
		return Make(chain, author, OpAdd, Soltetor.Core.Chat.Rules.SanitizedName(file.Name),
			file.Sha256, file.Size, file.Mime, replacing, dir, PreviewOf(file));
	}

	/// Moves or renames a file: a new add entry at path that replaces the
	/// old entry. Null if path cannot be split into folder and name.
	public static FolderOp? Move(FolderFile file, string path,
		GroupChain chain, Identity.Identity author)
	{
		var target = Folder.Split(path);
		if (target is null) return null;
		var (dir, name) = target.Value;
		// The old entry's id goes into Ref, so the new add replaces it rather than duplicating the
		// file.
		return Add(chain, author,
			file.File with { Name = name }, file.Id, dir);
	}

	/// Creates a subfolder entry.
	public static FolderOp MakeFolder(string path, GroupChain chain,
		Identity.Identity author)
	{
		if (!Folder.IsValidDir(path, false)) throw new ArgumentException(
			"Not a valid subfolder");
		return Make(chain, author, OpFolder, null, null, null,
			null, null, path);
	}

	/// Moves a folder tree: files move to the new location, each subfolder
	/// entry is recreated there and removed at the old place. Null if the
	/// paths are invalid, the target lies inside the source or a file
	/// cannot be moved; without any content the new folder is created.
	public static List<FolderOp>? MoveFolder(string path, string newPath,
		IEnumerable<FolderFile> files, IEnumerable<FolderDir> folders,
		GroupChain chain, Identity.Identity author)
	{
		if (!Folder.IsValidDir(path, true) || !Folder.IsValidDir(newPath, false) ||
			path == newPath || Folder.IsInside(newPath, path))
		{
			return null;
		}

		List<FolderOp> ops = [];
		foreach (var f in files)
		{
			if (f.Dir is { } d && Folder.IsInside(d, path))
			{
				// The folder prefix is swapped by length: a file in "a/b/c" moved from "a/b" to
				// "x" lands in "x/c".
				string np = newPath + d[path.Length..];
				if (Move(f, Folder.Path(np, f.File.Name), chain,
					author) is not { } fop)
				{
					// One file that cannot be moved abandons the whole move, so no partial list is
					// returned.
					return null;
				}

				ops.Add(fop);
			}
		}

		HashSet<string> added = [];
		foreach (var d in folders.Where(f => Folder.IsInside(f.Path, path)))
		{
			string np = newPath + d.Path[path.Length..];
			// Several source folders can map to the same new path, and the set creates it only
			// once, while every old entry is still removed.
			if (added.Add(np)) ops.Add(MakeFolder(np, chain, author));
			ops.Add(Remove(d.Id, chain, author));
		}

		// Folder without content: one representation stands for the subfolder.
		if (ops.Count == 0) ops.Add(MakeFolder(newPath, chain, author));
		return ops;
	}

	/// Removes every file and folder entry inside path. An empty list
	/// means there was nothing to remove.
	public static List<FolderOp> RemoveFolder(string path,
		IEnumerable<FolderFile> files, IEnumerable<FolderDir> folders,
		GroupChain chain, Identity.Identity author) =>
		files.Where(f => f.Dir != null && Folder.IsInside(f.Dir, path))
			.Select(f => Remove(f.Id, chain, author))
			.Concat(folders.Where(f => Folder.IsInside(f.Path, path))
				.Select(f => Remove(f.Id, chain, author))).ToList();

	public static FolderOp Remove(string add, GroupChain chain,
		Identity.Identity author) =>
		Make(chain, author, OpRemove, null, null, null, null, add, null);

	private static FolderOp Make(GroupChain chain, Identity.Identity author,
		string op, string? name, string? sha256, long? size, string? mime,
		string? @ref, string? dir,
		(string? Th, long? W, long? H, long? Dur) preview = default)
	{
		// An empty dir is treated as the folder root, so no Dsig is produced and the record stays
		// in its protocol 2 shape.
		dir = string.IsNullOrEmpty(dir) ? null : dir;
		// Malformed folder paths never get signed.
		if (dir != null && !Folder.IsValidDir(dir, false))
			throw new ArgumentException("Not a valid subfolder");

		// The random 16-byte id is what remove ops name in Ref, so each add, folder or remove
		// entry gets a fresh one rather than one derived from its content.
		FolderOp unsigned = new(chain.GroupId, Enc.B64Url(Crypto.RandomBytes(16)),
			chain.Latest.V, author.Id.Raw,
			Soltetor.Core.Chat.Rules.NowMs(), op, name, sha256,
			size, mime, @ref, "", dir,
			null, preview.Th, preview.W, preview.H, preview.Dur);
		// Sig and Dsig are computed over unsigned, whose Sig is empty; neither signing byte list
		// includes Sig, so filling it in afterwards leaves both signatures valid.
		return unsigned with {
			Sig = Enc.B64Url(author.Sign(unsigned.SigningBytes)),
			Dsig = dir == null ? null : Enc.B64Url(author.Sign(unsigned.DirSigningBytes)),
		};
	}

	private static byte[] MakeSigningBytes(string label,
		IEnumerable<string> fields)
	{
		using MemoryStream ms = new();
		ms.Write(Enc.Utf8(label));
		foreach (var f in fields) Enc.Field(ms, f);
		return ms.ToArray();
	}

	public string ToJson() => new GroupJson.Obj()
		.Str("g", G).Str("id", Id).Num("v", V).Str("by", By).Num("ts", Ts)
		.Str("op", Op).Str("name", Name).Str("sha256", Sha256).Num("size",
			Size)
		.Str("mime", Mime).Str("ref", Ref).Str("sig", Sig).Str("dir", Dir)
		.Str("dsig", Dsig).Str("th", Th).Num("w", W).Num("h", H)
		.Num("dur", Dur).ToString();

	public static FolderOp FromJson(System.Text.Json.JsonElement e)
	{
		GroupJson.Object(e);
		return new FolderOp(GroupJson.Text(GroupJson.Field(e, "g")),
			GroupJson.Text(GroupJson.Field(e, "id")),
			GroupJson.Int(GroupJson.Field(e, "v")),
			GroupJson.Text(GroupJson.Field(e, "by")),
			GroupJson.Long(GroupJson.Field(e, "ts")),
			GroupJson.Text(GroupJson.Field(e, "op")),
			GroupJson.Optional(e, "name") is { } name
				? GroupJson.Text(name) : null,
			GroupJson.Optional(e, "sha256") is { } sha256
				? GroupJson.Text(sha256) : null,
			GroupJson.Optional(e, "size") is { } size
				? GroupJson.Long(size) : null,
			GroupJson.Optional(e, "mime") is { } mime
				? GroupJson.Text(mime) : null,
			GroupJson.Optional(e, "ref") is { } r
				? GroupJson.Text(r) : null,
			GroupJson.Text(GroupJson.Field(e, "sig")),
			GroupJson.Optional(e, "dir") is { } dir
				? GroupJson.Text(dir) : null,
			GroupJson.Optional(e, "dsig") is { } dsig
				? GroupJson.Text(dsig) : null,
			GroupJson.Optional(e, "th") is { } th
				? GroupJson.Text(th) : null,
			GroupJson.Optional(e, "w") is { } w
				? GroupJson.Long(w) : null,
			GroupJson.Optional(e, "h") is { } h
				? GroupJson.Long(h) : null,
			GroupJson.Optional(e, "dur") is { } dur
				? GroupJson.Long(dur) : null);
	}
}
