/*
 * Seeds the HR tables once with a department tree, a set of positions for each department and a
 * fixed roster of 41 employees, then links department managers to one top employee. The work runs
 * as a sequence of saves on the shared _context, and the order matters because each step reads
 * database-generated Ids that exist only after the step before it has been saved. Departments are
 * saved and then given parents. Positions are built from each department's code and Id, and
 * employees find their position by code in the in-memory list. Finally ManagerId is set and saved,
 * with progress written to the console; the whole method is skipped when any department already
 * exists.
 */
using CYRIVIA.Application.Interfaces.Services;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.HR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Data
{
    public partial class DbSeeder
    {
        /// <summary>
        /// Takes no input and returns nothing; its only effects are database rows and console
        /// lines. Any lookup that finds no match, or any save that fails, throws out of the method,
        /// and rows written by saves that had already finished are not rolled back by this code.
        /// </summary>
        private async Task SeedHRAsync()
                {
                    Console.WriteLine("[SEEDER] HR data seeding started...");

                    // Check if HR data already exists
                    if (await _context.Departments.AnyAsync())
                    {
                        // The guard looks only at Departments. A database that holds departments
                        // but no positions or employees is skipped as well, and none of the later
                        // steps run.
                        Console.WriteLine("[SEEDER] HR data already exists, skipping...");
                        return;
                    }

                    // 1. Create Departments (11 total)
                    var departments = new List<Department>
                    {
                        new Department { DepartmentCode = "GM", DepartmentName = "Genel Müdürlük", ParentDepartmentId = null, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "IK", DepartmentName = "İnsan Kaynakları", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "FN", DepartmentName = "Finans ve Muhasebe", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "SP", DepartmentName = "Satış ve Pazarlama", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "UR", DepartmentName = "Üretim", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "KK", DepartmentName = "Kalite Kontrol", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "AR", DepartmentName = "Ar-Ge", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "LJ", DepartmentName = "Lojistik ve Depo", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "SA", DepartmentName = "Satın Alma", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "BT", DepartmentName = "Bilgi Teknolojileri", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Department { DepartmentCode = "HK", DepartmentName = "Hukuk", IsActive = true, CreatedDate = DateTime.UtcNow }
                    };

                    // All eleven departments are added in one batch. Apart from GM's explicit
                    // null, ParentDepartmentId is left unset here because the parents' Ids are not
                    // known until the database generates them.
                    _context.Departments.AddRange(departments);
                    // This first save fills in Department.Id on the in-memory objects, since the
                    // keys are generated by the database. Every later step reads those Ids, so any
                    // code moved above this line would read Ids that have not been assigned yet.
                    await _context.SaveChangesAsync();
                    // Prints 11 for the list above.
                    Console.WriteLine($"[SEEDER] {departments.Count} department(s) created");

                    // Set parent relationships
                    var gmDept = departments.First(d => d.DepartmentCode == "GM");
                    // Every department except GM gets GM as its parent. GM stays the single root
                    // with a null parent, which gives a two-level tree at this point.
                    foreach (var dept in departments.Where(d => d.DepartmentCode != "GM"))
                    {
                        // gmDept.Id is valid here only because the first save has already run.
                        dept.ParentDepartmentId = gmDept.Id;
                    }

                    // KK is then moved under UR, so the tree gains a third level on one branch:
                    // GM, then UR, then KK.
                    var urDept = departments.First(d => d.DepartmentCode == "UR");
                    var kkDept = departments.First(d => d.DepartmentCode == "KK");
                    // This assignment must come after the loop above. If it came first, the loop
                    // would overwrite KK's parent back to GM.
                    kkDept.ParentDepartmentId = urDept.Id;

                    // The departments are still tracked by the context from the first save, so
                    // changing their properties is enough. This save writes only the parent links
                    // as updates.
                    await _context.SaveChangesAsync();

                    // 2. Create Positions for each department
                    var positions = new List<Position>();
                    // Builds the position catalogue from the saved departments. GM gets two
                    // positions and each of the other ten gets five, so 2 + 10 × 5 = 52 positions
                    // are created.
                    foreach (var dept in departments)
                    {
                        // The department code becomes the prefix of every position code. For
                        // example, department FN yields FN-MD, FN-MDY, FN-SF, FN-UZ and FN-PR. The
                        // employee list below finds positions by exactly these strings, so
                        // changing a prefix or suffix here breaks those lookups.
                        var prefix = dept.DepartmentCode;
                        // GM is handled apart from the others. Its two codes, GM-GM and GM-GMY, do
                        // not follow the five-suffix pattern, and none of them ends in -MD, so the
                        // manager step at the end never selects a GM position holder.
                        if (dept.DepartmentCode == "GM")
                        {
                            // DepartmentId is copied as a plain value from dept.Id rather than
                            // through a navigation property. That is correct only because the
                            // departments were saved first.
                            positions.Add(new Position { PositionCode = $"{prefix}-GM", PositionName = "Genel Müdür", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                            positions.Add(new Position { PositionCode = $"{prefix}-GMY", PositionName = "Genel Müdür Yardımcısı", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                        }
                        else
                        {
                            // Names are built by appending a suffix to the full department name,
                            // so a department named X gets "X Müdürü", "X Müdür Yrd." and so on.
                            // Only the code is used for lookups, so the name text can change
                            // freely.
                            positions.Add(new Position { PositionCode = $"{prefix}-MD", PositionName = $"{dept.DepartmentName} Müdürü", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                            positions.Add(new Position { PositionCode = $"{prefix}-MDY", PositionName = $"{dept.DepartmentName} Müdür Yrd.", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                            positions.Add(new Position { PositionCode = $"{prefix}-SF", PositionName = $"{dept.DepartmentName} Şefi", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                            positions.Add(new Position { PositionCode = $"{prefix}-UZ", PositionName = $"{dept.DepartmentName} Uzmanı", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                            // The -PR position is the one shared by several employees below. Every
                            // other suffix is held by at most one person in each department.
                            positions.Add(new Position { PositionCode = $"{prefix}-PR", PositionName = $"{dept.DepartmentName} Personeli", DepartmentId = dept.Id, IsActive = true, CreatedDate = DateTime.UtcNow });
                        }
                    }

                    // All 52 positions are added in one batch so that a single save assigns all
                    // their Ids.
                    _context.Positions.AddRange(positions);
                    // Employee PositionId values are read from these objects right after this
                    // save. The employee list must therefore be built after this line, or every
                    // PositionId would be unset.
                    await _context.SaveChangesAsync();
                    // Prints 52, that is 2 + 10 × 5.
                    Console.WriteLine($"[SEEDER] {positions.Count} position(s) created");

                    // 3. Create 41 Employees - Turkish realistic data
                    var ikDept = departments.First(d => d.DepartmentCode == "IK");
                    // The remaining department handles are taken from the in-memory list by code.
                    // First throws InvalidOperationException if a code in the department list is
                    // renamed. gmDept, urDept and kkDept were looked up earlier and are reused
                    // below.
                    var fnDept = departments.First(d => d.DepartmentCode == "FN");
                    var spDept = departments.First(d => d.DepartmentCode == "SP");
                    var arDept = departments.First(d => d.DepartmentCode == "AR");
                    var ljDept = departments.First(d => d.DepartmentCode == "LJ");
                    var saDept = departments.First(d => d.DepartmentCode == "SA");
                    var btDept = departments.First(d => d.DepartmentCode == "BT");
                    var hkDept = departments.First(d => d.DepartmentCode == "HK");

                    // The roster is a fixed list of 41 entries, and each EmployeeCode and
                    // IdentityNumber ends in the same running number, 001 to 041. Per department
                    // the counts are 2+3+4+5+8+3+3+5+3+3+2 = 41. Each PositionId is resolved with
                    // positions.First by code, which throws if a code is not among the 52 built
                    // above. Each entry's DepartmentId matches the department that owns its chosen
                    // position. A position can have several holders, such as UR-PR with four and
                    // LJ-PR with two, while others such as IK-MDY have none. BirthDate and
                    // HireDate are fixed literals, so only CreatedDate differs from run to run.
                    var employees = new List<Employee>
                    {
                        // GENEL MÜDÜRLÜK (2)
                        new Employee { EmployeeCode = "VALRETOR001", IdentityNumber = "10000000001", FirstName = "Ahmet", LastName = "Yılmaz", BirthDate = new DateTime(1975, 3, 15), Gender = 'E', HireDate = new DateTime(2010, 1, 1), DepartmentId = gmDept.Id, PositionId = positions.First(p=>p.PositionCode=="GM-GM").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR002", IdentityNumber = "10000000002", FirstName = "Mehmet", LastName = "Kaya", BirthDate = new DateTime(1978, 7, 22), Gender = 'E', HireDate = new DateTime(2012, 3, 1), DepartmentId = gmDept.Id, PositionId = positions.First(p=>p.PositionCode=="GM-GMY").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // İNSAN KAYNAKLARI (3)
                        new Employee { EmployeeCode = "VALRETOR003", IdentityNumber = "10000000003", FirstName = "Fatma", LastName = "Demir", BirthDate = new DateTime(1985, 5, 10), Gender = 'K', HireDate = new DateTime(2015, 6, 1), DepartmentId = ikDept.Id, PositionId = positions.First(p=>p.PositionCode=="IK-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR004", IdentityNumber = "10000000004", FirstName = "Zeynep", LastName = "Çelik", BirthDate = new DateTime(1990, 8, 5), Gender = 'K', HireDate = new DateTime(2018, 2, 15), DepartmentId = ikDept.Id, PositionId = positions.First(p=>p.PositionCode=="IK-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR005", IdentityNumber = "10000000005", FirstName = "Ayşe", LastName = "Şahin", BirthDate = new DateTime(1992, 11, 20), Gender = 'K', HireDate = new DateTime(2020, 5, 1), DepartmentId = ikDept.Id, PositionId = positions.First(p=>p.PositionCode=="IK-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // FİNANS VE MUHASEBE (4)
                        new Employee { EmployeeCode = "VALRETOR006", IdentityNumber = "10000000006", FirstName = "Ali", LastName = "Öztürk", BirthDate = new DateTime(1980, 4, 12), Gender = 'E', HireDate = new DateTime(2013, 9, 1), DepartmentId = fnDept.Id, PositionId = positions.First(p=>p.PositionCode=="FN-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR007", IdentityNumber = "10000000007", FirstName = "Mustafa", LastName = "Arslan", BirthDate = new DateTime(1983, 6, 25), Gender = 'E', HireDate = new DateTime(2016, 4, 1), DepartmentId = fnDept.Id, PositionId = positions.First(p=>p.PositionCode=="FN-SF").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR008", IdentityNumber = "10000000008", FirstName = "Elif", LastName = "Yıldız", BirthDate = new DateTime(1988, 9, 30), Gender = 'K', HireDate = new DateTime(2019, 1, 15), DepartmentId = fnDept.Id, PositionId = positions.First(p=>p.PositionCode=="FN-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR009", IdentityNumber = "10000000009", FirstName = "Hasan", LastName = "Koç", BirthDate = new DateTime(1991, 2, 14), Gender = 'E', HireDate = new DateTime(2021, 3, 1), DepartmentId = fnDept.Id, PositionId = positions.First(p=>p.PositionCode=="FN-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // SATIŞ VE PAZARLAMA (5)
                        new Employee { EmployeeCode = "VALRETOR010", IdentityNumber = "10000000010", FirstName = "Emre", LastName = "Aydın", BirthDate = new DateTime(1982, 1, 8), Gender = 'E', HireDate = new DateTime(2014, 7, 1), DepartmentId = spDept.Id, PositionId = positions.First(p=>p.PositionCode=="SP-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR011", IdentityNumber = "10000000011", FirstName = "Burak", LastName = "Özkan", BirthDate = new DateTime(1986, 10, 3), Gender = 'E', HireDate = new DateTime(2017, 8, 1), DepartmentId = spDept.Id, PositionId = positions.First(p=>p.PositionCode=="SP-MDY").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR012", IdentityNumber = "10000000012", FirstName = "Deniz", LastName = "Aktaş", BirthDate = new DateTime(1989, 12, 18), Gender = 'K', HireDate = new DateTime(2018, 11, 1), DepartmentId = spDept.Id, PositionId = positions.First(p=>p.PositionCode=="SP-SF").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR013", IdentityNumber = "10000000013", FirstName = "Canan", LastName = "Güneş", BirthDate = new DateTime(1993, 5, 7), Gender = 'K', HireDate = new DateTime(2020, 2, 1), DepartmentId = spDept.Id, PositionId = positions.First(p=>p.PositionCode=="SP-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR014", IdentityNumber = "10000000014", FirstName = "Serkan", LastName = "Polat", BirthDate = new DateTime(1995, 3, 22), Gender = 'E', HireDate = new DateTime(2022, 4, 1), DepartmentId = spDept.Id, PositionId = positions.First(p=>p.PositionCode=="SP-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // ÜRETİM (8 - en büyük)
                        new Employee { EmployeeCode = "VALRETOR015", IdentityNumber = "10000000015", FirstName = "Oğuz", LastName = "Erdoğan", BirthDate = new DateTime(1979, 8, 11), Gender = 'E', HireDate = new DateTime(2011, 5, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR016", IdentityNumber = "10000000016", FirstName = "Kemal", LastName = "Doğan", BirthDate = new DateTime(1984, 11, 28), Gender = 'E', HireDate = new DateTime(2014, 10, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-MDY").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR017", IdentityNumber = "10000000017", FirstName = "Selim", LastName = "Yavuz", BirthDate = new DateTime(1987, 4, 5), Gender = 'E', HireDate = new DateTime(2016, 12, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-SF").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR018", IdentityNumber = "10000000018", FirstName = "Volkan", LastName = "Kurt", BirthDate = new DateTime(1990, 7, 19), Gender = 'E', HireDate = new DateTime(2018, 6, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR019", IdentityNumber = "10000000019", FirstName = "Murat", LastName = "Kılıç", BirthDate = new DateTime(1992, 9, 2), Gender = 'E', HireDate = new DateTime(2019, 9, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR020", IdentityNumber = "10000000020", FirstName = "Tuncay", LastName = "Aksoy", BirthDate = new DateTime(1988, 2, 26), Gender = 'E', HireDate = new DateTime(2017, 3, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR021", IdentityNumber = "10000000021", FirstName = "Erhan", LastName = "Bulut", BirthDate = new DateTime(1994, 6, 13), Gender = 'E', HireDate = new DateTime(2020, 8, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR022", IdentityNumber = "10000000022", FirstName = "Tolga", LastName = "Çetin", BirthDate = new DateTime(1996, 10, 9), Gender = 'E', HireDate = new DateTime(2022, 1, 1), DepartmentId = urDept.Id, PositionId = positions.First(p=>p.PositionCode=="UR-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // KALİTE KONTROL (3)
                        new Employee { EmployeeCode = "VALRETOR023", IdentityNumber = "10000000023", FirstName = "Selin", LastName = "Korkmaz", BirthDate = new DateTime(1986, 3, 17), Gender = 'K', HireDate = new DateTime(2015, 4, 1), DepartmentId = kkDept.Id, PositionId = positions.First(p=>p.PositionCode=="KK-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR024", IdentityNumber = "10000000024", FirstName = "Gizem", LastName = "Özdemir", BirthDate = new DateTime(1991, 7, 24), Gender = 'K', HireDate = new DateTime(2019, 5, 1), DepartmentId = kkDept.Id, PositionId = positions.First(p=>p.PositionCode=="KK-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR025", IdentityNumber = "10000000025", FirstName = "Pınar", LastName = "Yalçın", BirthDate = new DateTime(1994, 11, 6), Gender = 'K', HireDate = new DateTime(2021, 7, 1), DepartmentId = kkDept.Id, PositionId = positions.First(p=>p.PositionCode=="KK-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // AR-GE (3)
                        new Employee { EmployeeCode = "VALRETOR026", IdentityNumber = "10000000026", FirstName = "Barış", LastName = "Tekin", BirthDate = new DateTime(1983, 5, 29), Gender = 'E', HireDate = new DateTime(2014, 2, 1), DepartmentId = arDept.Id, PositionId = positions.First(p=>p.PositionCode=="AR-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR027", IdentityNumber = "10000000027", FirstName = "Ece", LastName = "Karaca", BirthDate = new DateTime(1989, 8, 16), Gender = 'K', HireDate = new DateTime(2018, 10, 1), DepartmentId = arDept.Id, PositionId = positions.First(p=>p.PositionCode=="AR-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR028", IdentityNumber = "10000000028", FirstName = "Kaan", LastName = "Acar", BirthDate = new DateTime(1993, 1, 23), Gender = 'E', HireDate = new DateTime(2021, 4, 1), DepartmentId = arDept.Id, PositionId = positions.First(p=>p.PositionCode=="AR-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // LOJİSTİK VE DEPO (5)
                        new Employee { EmployeeCode = "VALRETOR029", IdentityNumber = "10000000029", FirstName = "Tarık", LastName = "Güler", BirthDate = new DateTime(1981, 10, 4), Gender = 'E', HireDate = new DateTime(2012, 8, 1), DepartmentId = ljDept.Id, PositionId = positions.First(p=>p.PositionCode=="LJ-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR030", IdentityNumber = "10000000030", FirstName = "Ümit", LastName = "Şen", BirthDate = new DateTime(1985, 12, 12), Gender = 'E', HireDate = new DateTime(2016, 1, 1), DepartmentId = ljDept.Id, PositionId = positions.First(p=>p.PositionCode=="LJ-SF").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR031", IdentityNumber = "10000000031", FirstName = "Ferhat", LastName = "Duran", BirthDate = new DateTime(1989, 6, 20), Gender = 'E', HireDate = new DateTime(2018, 3, 1), DepartmentId = ljDept.Id, PositionId = positions.First(p=>p.PositionCode=="LJ-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR032", IdentityNumber = "10000000032", FirstName = "Hakan", LastName = "Altın", BirthDate = new DateTime(1991, 4, 8), Gender = 'E', HireDate = new DateTime(2019, 11, 1), DepartmentId = ljDept.Id, PositionId = positions.First(p=>p.PositionCode=="LJ-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR033", IdentityNumber = "10000000033", FirstName = "İlhan", LastName = "Tunç", BirthDate = new DateTime(1994, 8, 1), Gender = 'E', HireDate = new DateTime(2021, 6, 1), DepartmentId = ljDept.Id, PositionId = positions.First(p=>p.PositionCode=="LJ-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // SATIN ALMA (3)
                        new Employee { EmployeeCode = "VALRETOR034", IdentityNumber = "10000000034", FirstName = "Levent", LastName = "Kaplan", BirthDate = new DateTime(1984, 2, 19), Gender = 'E', HireDate = new DateTime(2015, 9, 1), DepartmentId = saDept.Id, PositionId = positions.First(p=>p.PositionCode=="SA-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR035", IdentityNumber = "10000000035", FirstName = "Nermin", LastName = "Bozkurt", BirthDate = new DateTime(1990, 5, 27), Gender = 'K', HireDate = new DateTime(2019, 2, 1), DepartmentId = saDept.Id, PositionId = positions.First(p=>p.PositionCode=="SA-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR036", IdentityNumber = "10000000036", FirstName = "Okan", LastName = "Yurt", BirthDate = new DateTime(1993, 9, 14), Gender = 'E', HireDate = new DateTime(2021, 10, 1), DepartmentId = saDept.Id, PositionId = positions.First(p=>p.PositionCode=="SA-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // BİLGİ TEKNOLOJİLERİ (3)
                        new Employee { EmployeeCode = "VALRETOR037", IdentityNumber = "10000000037", FirstName = "Rıza", LastName = "Taş", BirthDate = new DateTime(1985, 11, 3), Gender = 'E', HireDate = new DateTime(2014, 6, 1), DepartmentId = btDept.Id, PositionId = positions.First(p=>p.PositionCode=="BT-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR038", IdentityNumber = "10000000038", FirstName = "Sinan", LastName = "Eren", BirthDate = new DateTime(1991, 3, 10), Gender = 'E', HireDate = new DateTime(2018, 8, 1), DepartmentId = btDept.Id, PositionId = positions.First(p=>p.PositionCode=="BT-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR039", IdentityNumber = "10000000039", FirstName = "Tuğba", LastName = "Aslan", BirthDate = new DateTime(1994, 7, 21), Gender = 'K', HireDate = new DateTime(2021, 1, 1), DepartmentId = btDept.Id, PositionId = positions.First(p=>p.PositionCode=="BT-PR").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        
                        // HUKUK (2)
                        new Employee { EmployeeCode = "VALRETOR040", IdentityNumber = "10000000040", FirstName = "Veli", LastName = "Başaran", BirthDate = new DateTime(1980, 6, 15), Gender = 'E', HireDate = new DateTime(2013, 11, 1), DepartmentId = hkDept.Id, PositionId = positions.First(p=>p.PositionCode=="HK-MD").Id, IsActive = true, CreatedDate = DateTime.UtcNow },
                        new Employee { EmployeeCode = "VALRETOR041", IdentityNumber = "10000000041", FirstName = "Yasemin", LastName = "Kara", BirthDate = new DateTime(1988, 12, 5), Gender = 'K', HireDate = new DateTime(2017, 5, 1), DepartmentId = hkDept.Id, PositionId = positions.First(p=>p.PositionCode=="HK-UZ").Id, IsActive = true, CreatedDate = DateTime.UtcNow }
                    };

                    // All employees are added in one batch. ManagerId is left empty here because
                    // the manager's own Id does not exist until this batch is saved.
                    _context.Employees.AddRange(employees);
                    // This save assigns Employee Ids. The manager step reads gmEmp1.Id, so it has
                    // to run after this line and cannot be folded into the list above.
                    await _context.SaveChangesAsync();
                    // Prints 41 for the roster above.
                    Console.WriteLine($"[SEEDER] {employees.Count} employee(s) created");

                    // Department managers ("MD" position holders) report to the general manager
                    var gmEmp1 = employees.First(e => e.EmployeeCode == "VALRETOR001");
                    // Only holders of an "-MD" position become direct reports. GM-GM is excluded
                    // so that VALRETOR001 does not become its own manager. Deputies, chiefs,
                    // specialists and staff are left with no ManagerId. The KK manager also
                    // reports to the general manager, even though KK sits under UR in the
                    // department tree. The match runs over the in-memory positions list, so it
                    // uses the Ids assigned by the earlier save.
                    foreach (var emp in employees.Where(e => positions.Any(p => p.Id == e.PositionId && p.PositionCode.EndsWith("-MD") && p.PositionCode != "GM-GM")))
                    {
                        // gmEmp1 is the same tracked object that was just saved, so its Id is
                        // already set. Assigning ManagerId only marks each matched employee as
                        // modified. Nothing is written until the save below.
                        emp.ManagerId = gmEmp1.Id;
                    }

                    // This is the fourth save. It writes only the ManagerId updates on tracked
                    // employees. The expected result is ten managers, one for each department
                    // other than GM, all pointing at VALRETOR001.
                    await _context.SaveChangesAsync();
                    // This line is reached only when every save has succeeded. On a later run the
                    // department guard at the top returns before any of this work repeats.
                    Console.WriteLine("[SEEDER] HR data seeding completed successfully!");
                }
    }
}
