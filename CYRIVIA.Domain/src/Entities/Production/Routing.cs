using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Технологичен маршрут - последователност от операции
/// </summary>
public class Routing : BaseEntity
{
    /// <summary>
    /// A routing is valid for a product from ValidFrom up to ValidTo, and a null ValidTo means it
    /// has no end. Several versions of the same product can overlap unless the caller prevents it.
    /// </summary>
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int ProductId { get; set; }
    public virtual Product Product { get; set; } = null!;

    /// <summary>
    /// Версия на маршрута
    /// </summary>
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Дата на влизане в сила (от)
    /// </summary>
    public DateTime ValidFrom { get; set; } = DateTime.Today;

    /// <summary>
    /// Дата на влизане в сила (до)
    /// </summary>
    public DateTime? ValidTo { get; set; }

    public RoutingStatus Status { get; set; } = RoutingStatus.Active;

    /// <summary>
    /// Свързана спецификация
    /// </summary>
    public int? BOMId { get; set; }
    public virtual BillOfMaterials? BOM { get; set; }

    /// <summary>
    /// Общо планирано време (в минути) - сума от операции
    /// </summary>
    public decimal TotalSetupTime { get; set; }

    /// <summary>
    /// Общо време за изпълнение (в минути)
    /// </summary>
    public decimal TotalRunTime { get; set; }

    /// <summary>
    /// Общо lead time (в дни)
    /// </summary>
    public decimal TotalLeadTime { get; set; }

    public string? Notes { get; set; }

    // ========== Navigation ==========
    public virtual ICollection<RoutingOperation> Operations { get; set; } = new List<RoutingOperation>();
}

/// <summary>
/// Операция от технологичен маршрут
/// </summary>
public class RoutingOperation : BaseEntity
{
    public int RoutingId { get; set; }
    public virtual Routing Routing { get; set; } = null!;

    /// <summary>
    /// Пореден номер на операцията (за сортиране)
    /// </summary>
    public int Sequence { get; set; }

    /// <summary>
    /// Код на операцията
    /// </summary>
    public string? OperationCode { get; set; }

    /// <summary>
    /// Наименование на операцията
    /// </summary>
    public string? OperationName { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Работен център за изпълнение
    /// </summary>
    public int WorkCenterId { get; set; }
    public virtual WorkCenter WorkCenter { get; set; } = null!;

    /// <summary>
    /// Алтернативен работен център
    /// </summary>
    public int? AlternateWorkCenterId { get; set; }
    public virtual WorkCenter? AlternateWorkCenter { get; set; }

    /// <summary>
    /// Време за подготовка (в минути)
    /// </summary>
    public decimal SetupTime { get; set; }

    /// <summary>
    /// Време за изпълнение на 1 бр. (в минути)
    /// </summary>
    public decimal RunTime { get; set; }

    /// <summary>
    /// Време за изчакване (в минути) - между операции
    /// </summary>
    public decimal WaitTime { get; set; }

    /// <summary>
    /// Време за транспортиране (в минути)
    /// </summary>
    public decimal MoveTime { get; set; }

    /// <summary>
    /// Време за опашка (в минути)
    /// </summary>
    public decimal QueueTime { get; set; }

    /// <summary>
    /// Размер на партида за операцията
    /// </summary>
    public decimal BatchSize { get; set; } = 1;

    /// <summary>
    /// Процент загуба/брак
    /// </summary>
    public decimal ScrapRate { get; set; }

    /// <summary>
    /// Разходи за труд (лева/час)
    /// </summary>
    public decimal LaborCost { get; set; }

    /// <summary>
    /// Разходи за машина (лева/час)
    /// </summary>
    public decimal MachineCost { get; set; }

    /// <summary>
    /// Разходи за режийни (лева/час)
    /// </summary>
    public decimal OverheadCost { get; set; }

    /// <summary>
    /// Операцията се изпълнява от подизпълнител
    /// </summary>
    public bool IsSubcontracted { get; set; }

    /// <summary>
    /// ID на подизпълнител (ако е аутсорсина)
    /// </summary>
    public int? SubcontractorId { get; set; }

    /// <summary>
    /// Изисква се контрол на качеството
    /// </summary>
    public bool RequiresInspection { get; set; }

    public string? Notes { get; set; }
}
