using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Server.Tests;

public class LegacyTimelineTests
{
    /// <summary>
    /// Builds the other-values object as a dictionary of one key.
    /// </summary>
    private static ExpandoObject Other(string key, object value)
    {
        var other = new ExpandoObject();
        ((IDictionary<string, object>)other)[key] = value;
        return other;
    }

    [Fact]
    public void Text_data_is_written_and_read_back()
    {
        var text = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 7, "note", Other("billable", "yes"));

        // Element names are capitalized, the other values come first, and the Tags schema gives
        // the root TagActivityTextData.
        Assert.Equal("<TagActivityTextData><Billable>yes</Billable><RelatedActivityId>7</RelatedActivityId><Notes>note</Notes></TagActivityTextData>", text);
        // A leading byte order mark is accepted on read; names come back camel-cased and the
        // related id as the number 7.
        Assert.Equal(
            [new("billable", "yes"), new("relatedActivityId", 7), new("notes", "note")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF" + text).ToArray());
    }

    [Fact]
    public void Text_data_rules_for_empty_text_skipped_elements_and_unknown_schemas()
    {
        // Empty text gives no values rather than throwing.
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(""));
        // Empty elements and IsOvernightActivity are skipped; a related id that is not a number
        // stays text.
        Assert.Equal(
            [new("relatedActivityId", "x")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("<R><Empty/><IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>x</RelatedActivityId></R>").ToArray());
        // No other values, or an unknown schema, gives null text.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Tag.Type.Name, "Group", null));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", Other("a", "b")));
    }

    [Fact]
    public void A_folder_becomes_its_values()
    {
        var values = LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Work", DisplayKey = "w" });

        Assert.Equal(new Dictionary<string, object> { ["name"] = "Work", ["key"] = "w" }, values);
    }

    [Fact]
    public void A_group_keeps_a_stored_name_and_finds_its_folder()
    {
        var folders = new Dictionary<string, Change> { ["f1"] = new(3, "Folder", new EntityValues()) };
        var group = new GroupResource { DisplayName = "Display", TextData = "<TagGroupTextData><Name>Stored</Name></TagGroupTextData>", FolderId = "f1", SkipColor = true };

        var values = LegacyEntityValueFactory.CreateGroup(group, folders);

        // A name in the text data wins over the display name; the folder key maps to the folder
        // change's entity id, 3.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Stored", ["skipColor"] = true, ["folderId"] = 3 }, values);
        // Without text data the display name is the name.
        Assert.Equal("Display", LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Display" }, folders)["name"]);
    }

    [Fact]
    public void A_group_list_finds_its_groups()
    {
        var groups = new Dictionary<string, Change> { ["g1"] = new(4, "Group", new EntityValues()), ["g2"] = new(5, "Group", new EntityValues()) };

        var values = LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g2", "g1"], Color = "red" }, groups);

        // Group keys map to entity ids in the list's order: g2, g1 gives 5, 4.
        Assert.Equal(new[] { 5, 4 }, values["groupIds"]);
        Assert.Equal("red", values["color"]);
    }

    [Fact]
    public void An_activity_gets_its_group_and_interval_and_an_invalid_interval_gives_null()
    {
        var groups = new Dictionary<string, Change> { ["g1"] = new(4, "Group", new EntityValues()) };
        var start = new DateTimeOffset(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);
        var activity = new ActivityResource { DisplayName = "A", GroupId = "g1", StartTime = start, EndTime = start.AddHours(1), TextData = "<T><Name>Old</Name></T>" };

        var values = LegacyEntityValueFactory.CreateActivity(activity, false, groups, new Dictionary<string, Change>());

        Assert.Equal("Old", values["name"]);
        Assert.Equal(4, values["groupId"]);
        Assert.Equal(new[] { start, start.AddHours(1) }, values["timeInterval"]);
        // With the flag true the display name is used although the text data names the activity.
        Assert.Equal("A", LegacyEntityValueFactory.CreateActivity(activity, true, groups, new Dictionary<string, Change>())["name"]);

        activity.EndTime = start.AddHours(-1);
        // An end before the start makes the whole result null, not only the interval.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, groups, new Dictionary<string, Change>()));
    }
}
