/*
 * Kinds of name the services tell apart: class, project and tool.
 */
namespace OneVisionConverter.Services;

public enum NameType { ClassName, ProjectName, ToolName }
