-- The database FullTextSearchSample: the table that the window inserts into by default,
-- DocumentImage for the file's bytes and DocumentType for its extension (".pdf").
CREATE TABLE DocumentLibrary
(
    DocumentImage image,
    DocumentType varchar(255)
);
