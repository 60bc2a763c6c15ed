/*
 * Holds the enums for message category, message priority, and user-task priority and status. Every
 * one starts at 1, so 0 is not a named value. MessagePriority and UserTaskPriority share names and
 * numbers but are separate types.
 */
using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.Communication
{
    public enum MessageCategory
    {
        GENERAL = 1,
        URGENT = 2,
        REQUEST = 3,
        INFO = 4,
        QUESTION = 5,
    }

    public enum MessagePriority
    {
        LOW = 1,
        NORMAL = 2,
        HIGH = 3,
        URGENT = 4,
    }

    public enum UserTaskPriority
    {
        LOW = 1,
        NORMAL = 2,
        HIGH = 3,
        URGENT = 4,
    }

    public enum UserTaskStatus
    {
        NOT_STARTED = 1,
        IN_PROGRESS = 2,
        ON_HOLD = 3,
        COMPLETED = 4,
        CANCELLED = 5,
    }
}
