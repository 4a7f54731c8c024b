using Google.Protobuf;

namespace Taltedex.Agent.Tests;

public class FileBrowserTests
{
    // Every file browser answer carries request_id, so the reply to this request is found by it.
    private static async Task<T> AskAsync<T>(AgentHarness h, ServerMessage request, Func<AgentMessage, T?> answer) where T : class, IMessage
        => answer(await h.SendAndWaitAsync(request, m => answer(m) is { } a
            && (string)a.Descriptor.FindFieldByName("request_id").Accessor.GetValue(a) == request.MessageId))!;

    /// <summary>
    /// Create and write share one request type, so only the oneof case tells the agent whether the
    /// file must not exist yet.
    /// </summary>
    private static ServerMessage WriteFile(string path, string text, bool create = false)
    {
        var request = new FileBrowserWriteFileRequest { Path = path, Content = ByteString.CopyFromUtf8(text) };
        return create ? new ServerMessage { FileBrowserCreateFile = request } : new ServerMessage { FileBrowserWriteFile = request };
    }

    [Fact]
    public async Task Walks_drives_folders_and_files_in_a_temporary_folder()
    {
        await using var h = await AgentHarness.StartAsync();
        var folder = Path.Combine(h.DataPath, "browse");
        var file = Path.Combine(folder, "a.txt");

        var drives = await AskAsync(h, new ServerMessage { FileBrowserListDrives = new() }, m => m.FileBrowserDrives);
        // Only the root drive is checked. It is the one drive every machine here has, and its size
        // must be read, not left at zero.
        Assert.Contains(drives.Drives, d => d.Name == "/" && d.TotalSize > 0);

        Assert.True((await AskAsync(h, new ServerMessage { FileBrowserCreateDirectory = new() { Path = folder } }, m => m.FileBrowserCreateDirectoryResult)).Success);
        Assert.True((await AskAsync(h, WriteFile(file, "first", create: true), m => m.FileBrowserCreateFileResult)).Success);
        Assert.True((await AskAsync(h, WriteFile(file, "second text"), m => m.FileBrowserWriteFileResult)).Success);

        var listing = await AskAsync(h, new ServerMessage { FileBrowserListDirectory = new() { Path = folder } }, m => m.FileBrowserDirectory);
        var entry = Assert.Single(listing.Entries);
        // 11 is the UTF-8 byte length of "second text". Appending it to "first" would have given
        // 16, so the second write replaced the content.
        Assert.Equal(("a.txt", file, false, 11L), (entry.Name, entry.Path, entry.IsDirectory, entry.Size));
        // ModifiedAt is in Unix milliseconds. Five minutes leaves room for slow runs and clock
        // drift.
        Assert.True(entry.ModifiedAt > DateTimeOffset.Now.AddMinutes(-5).ToUnixTimeMilliseconds());

        var content = await AskAsync(h, new ServerMessage { FileBrowserReadFile = new() { Path = file } }, m => m.FileBrowserFileContent);
        Assert.Equal((true, "second text"), (content.Success, content.Content.ToStringUtf8()));

        Assert.True((await AskAsync(h, new ServerMessage { FileBrowserDeleteFile = new() { Path = file } }, m => m.FileBrowserDeleteFileResult)).Success);
        Assert.False(File.Exists(file));
        Assert.True((await AskAsync(h, new ServerMessage { FileBrowserDeleteDirectory = new() { Path = folder } }, m => m.FileBrowserDeleteDirectoryResult)).Success);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Reading_a_missing_file_answers_with_its_error()
    {
        await using var h = await AgentHarness.StartAsync();
        var missing = Path.Combine(h.DataPath, "missing.txt");

        var content = await AskAsync(h, new ServerMessage { FileBrowserReadFile = new() { Path = missing } }, m => m.FileBrowserFileContent);

        Assert.False(content.Success);
        // The error has to name the path that failed, not only the reason.
        Assert.Contains(missing, content.Error);
    }

    [Fact]
    public async Task Refuses_to_create_over_a_file_delete_a_missing_one_or_a_full_folder_unless_recursive()
    {
        await using var h = await AgentHarness.StartAsync();
        var folder = Path.Combine(h.DataPath, "full");
        var file = Path.Combine(folder, "kept.txt");
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, "kept");

        // Creating over an existing file must fail and leave its content as it was.
        Assert.False((await AskAsync(h, WriteFile(file, "new", create: true), m => m.FileBrowserCreateFileResult)).Success);
        Assert.Equal("kept", File.ReadAllText(file));
        var deleteMissing = new ServerMessage { FileBrowserDeleteFile = new() { Path = Path.Combine(folder, "none.txt") } };
        Assert.Contains("none.txt", (await AskAsync(h, deleteMissing, m => m.FileBrowserDeleteFileResult)).Error);

        var plain = new ServerMessage { FileBrowserDeleteDirectory = new() { Path = folder } };
        // Without Recursive, a folder that still holds a file is refused and the file stays.
        Assert.False((await AskAsync(h, plain, m => m.FileBrowserDeleteDirectoryResult)).Success);
        Assert.True(File.Exists(file));
        var recursive = new ServerMessage { FileBrowserDeleteDirectory = new() { Path = folder, Recursive = true } };
        Assert.True((await AskAsync(h, recursive, m => m.FileBrowserDeleteDirectoryResult)).Success);
        Assert.False(Directory.Exists(folder));
    }
}
