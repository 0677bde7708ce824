/*
 * Tests name cleaning and limit checks on exported stream data. NameSanitizer is checked for each
 * name type's rules, its length caps and its refusal of blank names. LimitValidator is checked
 * against streams built by a helper: the message of the first failing limit, the sample-count
 * bound, unknown limits, and category limits that count only some tool types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OnevisionConverter.Services.ExportModels;
using OneVisionConverter.Services;
using OneVisionConverter.Services.Steps;
using OneVisionConverter.VisionBuilder.Types;
using ViDi2;
using Xunit;

namespace OneVisionConverter.Tests
{
    public class NameSanitizerTests
    {
        /// <summary>
        /// Leading spaces and symbols such as #, (, ) and ! are removed, and the colon in the
        /// project name is kept. "a" gets a suffix, and "!!!", which cleans to nothing, becomes
        /// only the suffix.
        /// </summary>
        [Theory]
        [InlineData("  #Tool (v2)!", NameType.ToolName, "Tool v2")]
        [InlineData("a", NameType.ToolName, "a_ToolName")]
        [InlineData("!!!", NameType.ClassName, "_ClassName")]
        [InlineData("®Line 1: parts!", NameType.ProjectName, "Line 1: parts")]
        public void Sanitize_AppliesTheRulesOfEachNameType(string input, NameType type, string expected)
        {
            Assert.Equal(expected, NameSanitizer.Sanitize(input, type));
        }

        [Fact]
        public void Sanitize_TruncatesToTheTypesMaximumAndRefusesBlankNames()
        {
            // The caps are 64 characters for project names and 100 for tool names.
            Assert.Equal(64, NameSanitizer.Sanitize(new string('p', 70), NameType.ProjectName).Length);
            Assert.Equal(100, NameSanitizer.Sanitize(new string('t', 120), NameType.ToolName).Length);
            // A whitespace-only name throws, while "!!!" gets a placeholder.
            Assert.Throws<ArgumentException>(() => NameSanitizer.Sanitize("  ", NameType.ClassName));
        }
    }

    public class LimitValidatorTests
    {
        /// <summary>
        /// Creates `samples` samples of 100 x 80 and one tool for each pair, with that many classes
        /// named c0, c1 and so on.
        /// </summary>
        private static StreamData Stream(int samples, params (ToolType Type, int Classes)[] tools) => new StreamData
        {
            SampleImages = Enumerable.Range(0, samples).Select(i => new SampleImageData { Width = 100, Height = 80 }).ToList(),
            Tools = tools.Select(t => new ToolData
            {
                ToolType = t.Type,
                Classes = Enumerable.Range(0, t.Classes).Select(i => new ClassData { Name = "c" + i }).ToList()
            }).ToList()
        };

        /// <summary>
        /// The description is the name plus " described", so a test can check which text was
        /// copied.
        /// </summary>
        private static LimitInfo Limit(string name, object limit) => new LimitInfo { Name = name, Limit = limit, Description = name + " described" };

        [Fact]
        public void ValidateAll_ReportsTheFirstFailingLimitsMessage()
        {
            // The width limit passes, and both the tool-count limit (2 tools, limit 1) and the
            // height limit (80, limit 10) fail. The message belongs to the tool-count limit, which
            // comes first in the list.
            var result = LimitValidator.ValidateAll(new[]
            {
                Limit("max_image_width", 1000L),
                Limit("max_nb_of_tools_per_tool_chain", 1L),
                Limit("max_image_height", 10L),
            }, Stream(2, (ToolType.Locate, 1), (ToolType.Measure, 1)));

            Assert.False(result.IsSuccess);
            Assert.Equal("The tool chain exceeds the maximum allowed number of tools (1). Please reduce the number of tools and try again.", result.ErrorMessage);
        }

        [Fact]
        public void ValidateAll_SampleCountMustStayBelowItsLimit()
        {
            // Three samples fail a limit of 3 and pass a limit of 4, so the count must be strictly
            // below the limit.
            Assert.False(LimitValidator.ValidateAll(new[] { Limit("max_nb_of_samples_per_project", 3L) }, Stream(3)).IsSuccess);
            Assert.True(LimitValidator.ValidateAll(new[] { Limit("max_nb_of_samples_per_project", 4L) }, Stream(3)).IsSuccess);
        }

        [Fact]
        public void ValidateAll_SkipsUnknownLimitsButGivesThemTheirDescription()
        {
            // A limit of 0 would fail any stream if it were checked.
            var unknown = Limit("max_nb_of_pipelines", 0L);

            Assert.True(LimitValidator.ValidateAll(new[] { unknown }, Stream(3)).IsSuccess);
            // The description is still copied into LimitMessage even though the limit is skipped.
            Assert.Equal("max_nb_of_pipelines described", unknown.LimitMessage);
        }

        [Fact]
        public void ValidateAll_CategoryLimitsCountOnlyTheirToolKinds()
        {
            // The Measure tool's 5 classes are counted by neither limit, since both checks pass at
            // 2 and 3.
            var stream = Stream(1, (ToolType.ClassificationUnit1, 2), (ToolType.Locate, 3), (ToolType.Measure, 5));

            // The classifier limit passes when it equals the tool's 2 classes, unlike the strict
            // sample bound.
            Assert.True(LimitValidator.ValidateAll(new[] { Limit("classifier:max_nb_of_categories", 2L) }, stream).IsSuccess);
            Assert.True(LimitValidator.ValidateAll(new[] { Limit("detector:max_nb_of_categories", 3L) }, stream).IsSuccess);
            Assert.False(LimitValidator.ValidateAll(new[] { Limit("classifier:max_nb_of_categories", 1L) }, stream).IsSuccess);
            Assert.False(LimitValidator.ValidateAll(new[] { Limit("detector:max_nb_of_categories", 2L) }, stream).IsSuccess);
        }
    }
}
