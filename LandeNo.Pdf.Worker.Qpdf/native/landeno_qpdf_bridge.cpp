// Native bridge between the qpdf worker (src/Program.cs, QpdfNative) and Debian's libqpdf.
// Every entry point takes UTF-8 paths and passwords as pointer plus length, fills the 12-byte
// QpdfResult and returns a status: 0 success, 1 bad arguments, 2 password required or incorrect,
// 3 PDF structure rejected, 4 input/output failure, 5 any other qpdf failure.
#define POINTERHOLDER_TRANSITION 4
#include <qpdf/QPDF.hh>
#include <qpdf/QPDFExc.hh>
#include <qpdf/QPDFPageDocumentHelper.hh>
#include <qpdf/QPDFPageObjectHelper.hh>
#include <qpdf/QPDFWriter.hh>
#include <qpdf/Pl_Discard.hh>
#include <qpdf/QPDFSystemError.hh>

#include <cstdint>
#include <cstdio>
#include <cstring>
#include <functional>
#include <memory>
#include <string>
#include <vector>

extern "C" {
struct QpdfResult
{
    uint32_t struct_size;
    int32_t page_count;
    int32_t warning_count;
};
}

namespace
{
void copy_error(char* error, size_t capacity, char const* text)
{
    if (error == nullptr || capacity == 0) return;
    std::strncpy(error, text, capacity - 1);
    error[capacity - 1] = '\0';
}

bool valid_text(uint8_t const* text, size_t length) { return text != nullptr || length == 0; }

int bad_arguments(char* error, size_t capacity)
{
    copy_error(error, capacity, "invalid arguments");
    return 1;
}

// Opens the source, runs the job and turns every qpdf failure into a status code.
int run(uint8_t const* input, size_t input_length, uint8_t const* password, size_t password_length,
        QpdfResult* result, char* error, size_t error_capacity, std::string const& output,
        std::function<void(QPDF&)> const& job)
{
    if (input == nullptr || input_length == 0 || !valid_text(password, password_length) || result == nullptr
        || result->struct_size != sizeof(QpdfResult))
        return bad_arguments(error, error_capacity);
    std::string path(reinterpret_cast<char const*>(input), input_length);
    std::string secret(reinterpret_cast<char const*>(password), password_length);
    try
    {
        QPDF pdf;
        pdf.setSuppressWarnings(true);
        pdf.processFile(path.c_str(), secret.c_str());
        result->page_count = static_cast<int32_t>(QPDFPageDocumentHelper(pdf).getAllPages().size());
        job(pdf);
        result->warning_count = static_cast<int32_t>(pdf.getWarnings().size());
        return 0;
    }
    catch (std::invalid_argument const& e)
    {
        copy_error(error, error_capacity, e.what());
        return 1;
    }
    catch (QPDFExc const& e)
    {
        copy_error(error, error_capacity, e.what());
        if (!output.empty()) std::remove(output.c_str());
        switch (e.getErrorCode())
        {
        case qpdf_e_password: return 2;
        case qpdf_e_damaged_pdf:
        case qpdf_e_pages:
        case qpdf_e_object: return 3;
        case qpdf_e_system: return 4;
        default: return 5;
        }
    }
    catch (QPDFSystemError const& e)
    {
        copy_error(error, error_capacity, e.what());
        if (!output.empty()) std::remove(output.c_str());
        return 4;
    }
    catch (std::exception const& e)
    {
        copy_error(error, error_capacity, e.what());
        if (!output.empty()) std::remove(output.c_str());
        return 5;
    }
}

// Builds a new document from the chosen source pages, each turned by its quarter turns, and
// keeps the source's encryption and PDF version.
void write_pages(QPDF& source, std::string const& output, int32_t const* pages, size_t page_count,
                 int32_t const* turns)
{
    auto all = QPDFPageDocumentHelper(source).getAllPages();
    QPDF target;
    target.emptyPDF();
    QPDFPageDocumentHelper target_pages(target);
    for (size_t i = 0; i < page_count; ++i)
    {
        if (pages[i] < 0 || static_cast<size_t>(pages[i]) >= all.size())
            throw std::invalid_argument("page index out of range");
        target_pages.addPage(all[static_cast<size_t>(pages[i])], false);
        if (turns != nullptr && turns[i] != 0)
            target_pages.getAllPages().back().rotatePage(turns[i] * 90, true);
    }
    QPDFWriter writer(target, output.c_str());
    writer.setMinimumPDFVersion(source.getPDFVersion());
    writer.copyEncryptionParameters(source);
    writer.write();
}

std::string text(uint8_t const* value, size_t length)
{
    return value == nullptr ? std::string() : std::string(reinterpret_cast<char const*>(value), length);
}
} // namespace

extern "C" {
uint32_t ro_qpdf_abi_version() { return 1u << 16 | 2u; }

// Reads every object and decodes every stream; warnings are counted in the result.
int ro_qpdf_validate_v1(uint8_t const* input, size_t input_length, uint8_t const* password, size_t password_length,
                        QpdfResult* result, char* error, size_t error_capacity)
{
    return run(input, input_length, password, password_length, result, error, error_capacity, std::string(),
               [](QPDF& pdf) {
                   QPDFWriter writer(pdf);
                   Pl_Discard discard;
                   writer.setOutputPipeline(&discard);
                   writer.setDecodeLevel(qpdf_dl_all);
                   writer.write();
               });
}

int ro_qpdf_build_copy_v1(uint8_t const* input, size_t input_length, uint8_t const* password, size_t password_length,
                          uint8_t const* output, size_t output_length, QpdfResult* result, char* error,
                          size_t error_capacity)
{
    auto target = text(output, output_length);
    if (target.empty()) return bad_arguments(error, error_capacity);
    return run(input, input_length, password, password_length, result, error, error_capacity, target,
               [&](QPDF& pdf) {
                   QPDFWriter writer(pdf, target.c_str());
                   writer.write();
               });
}

int ro_qpdf_build_rotated_pages_v1(uint8_t const* input, size_t input_length, uint8_t const* password,
                                   size_t password_length, uint8_t const* output, size_t output_length,
                                   int32_t const* page_indices, size_t page_count, int32_t const* quarter_turns,
                                   size_t rotation_count, QpdfResult* result, char* error, size_t error_capacity)
{
    auto target = text(output, output_length);
    if (target.empty() || page_indices == nullptr || page_count == 0
        || (quarter_turns != nullptr && rotation_count != page_count))
        return bad_arguments(error, error_capacity);
    return run(input, input_length, password, password_length, result, error, error_capacity, target,
               [&](QPDF& pdf) { write_pages(pdf, target, page_indices, page_count, quarter_turns); });
}

int ro_qpdf_build_pages_v1(uint8_t const* input, size_t input_length, uint8_t const* password, size_t password_length,
                           uint8_t const* output, size_t output_length, int32_t const* page_indices, size_t page_count,
                           QpdfResult* result, char* error, size_t error_capacity)
{
    return ro_qpdf_build_rotated_pages_v1(input, input_length, password, password_length, output, output_length,
                                          page_indices, page_count, nullptr, 0, result, error, error_capacity);
}
}
