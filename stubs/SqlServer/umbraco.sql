-- Sample database of the SQL Server stand-in: the languages and domains of the two sample sites.
CREATE TABLE umbracoLanguage (id int PRIMARY KEY, languageISOCode nvarchar(10));
CREATE TABLE umbracoDomains (id int PRIMARY KEY, domainDefaultLanguage int, domainRootStructureID int, domainName nvarchar(255));
INSERT INTO umbracoLanguage VALUES (1, 'en-US'), (2, 'da-DK');
INSERT INTO umbracoDomains VALUES
    (1, 1, 1050, 'localhost:8080'),
    (2, 1, 1050, 'www.site-a.test:8080'),
    (3, 2, 1100, '127.0.0.1:8080'),
    (4, 2, 1100, '*1100'),
    (5, 1, 1062, 'config.site-a.test:8080');
